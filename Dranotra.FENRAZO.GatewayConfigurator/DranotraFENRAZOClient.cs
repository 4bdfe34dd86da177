using Dranotra.FENRAZO.Shared;
using Dranotra.FENRAZO.DranotraGatewayConfigurator.DTO;
using Dranotra.FENRAZO.DranotraGatewayConfigurator.Extensions;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator
{
    /// <summary>
    /// Wraps the certificate-authenticated calls to the gateway service. Each request method throws
    /// InvalidOperationException on a non-success status, with the status code and response body in
    /// the message.
    /// </summary>
    internal class DranotraFENRAZOClient : IDisposable
    {
        #region Private fields

        private readonly HttpClient? httpClient = null;
        private readonly string baseUrl = string.Empty;
        private bool disposedValue;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets a value indicating whether the client is properly configured and ready for use.
        /// </summary>
        public bool IsUsable => httpClient != null;

        #endregion


        /// <summary>
        /// Initializes an instance of the DranotraFENRAZOClient class, configured for making authenticated requests to a
        /// FENRAZO endpoint using a client certificate stored in the local machine certificate store.
        /// </summary>
        /// <param name="baseUrl">The base URL of the API endpoint to which requests will be sent. Cannot be null.</param>
        public DranotraFENRAZOClient(string baseUrl)
        {
            // The constructor fails before any HttpClient exists, so a missing certificate
            // surfaces here and not on the first request.
            var cert = CertificateManager.FindCert() ?? throw new InvalidOperationException("mTLS certificate with subject name 'Dranotra Device Id' not found in LocalMachine\\My store.");
            this.baseUrl = baseUrl;

            // The handler carries the client certificate for mutual TLS. Disposing the HttpClient
            // also disposes this handler.
            HttpClientHandler handler = new();
            handler.ClientCertificates.Add(cert);

            // BaseAddress gets a trailing slash so that relative URIs resolve under the full base
            // path. The request methods build absolute URIs from baseUrl, so they do not use it.
            httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(this.baseUrl.EnsureTrailingSlash())
            };
        }

        /// <summary>
        /// Asynchronously initializes the gateway with the specified license number and public key.
        /// </summary>
        /// <param name="licenseNumber">License number</param>
        /// <param name="publicKey">Public key</param>
        public async Task<byte[]> InitGateway(string licenseNumber, string publicKey, CancellationToken cancellationToken = default)
        {
            if (httpClient == null)
            {
                throw new InvalidOperationException("Client is not configured. Cannot initialize gateway.");
            }

            // The license number goes into the quoted key segment as given. A value with a quote
            // or a slash changes the path.
            var requestUri = $"{this.baseUrl}/Gateways('{licenseNumber}')/init";
            var requestBody = new GatewayInitRequest(publicKey);

            using StringContent content = new(JsonSerializer.Serialize(requestBody, GatewayInitRequestContext.Default.GatewayInitRequest), System.Text.Encoding.UTF8, "application/json");
            // The response is not disposed here. Its body is read fully below before the method
            // returns.
            var response = await httpClient.PostAsync(requestUri, content, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // On success the whole body is returned as raw bytes. It is the binary package
                // parsed by GatewayInitConfigReader.Load.
                return await response.Content.ReadAsByteArrayAsync(cancellationToken) ?? throw new InvalidOperationException("Failed to deserialize response content.");
            }
            else
            {
                var string_content = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new InvalidOperationException($"Failed to retrieve gateway initialization configuration. Status Code: {response.StatusCode}, Content: {string_content}");
            }
        }

        /// <summary>
        /// Asynchronously confirms the gateway with the specified license number, data gateway ID, and recovery key.
        /// </summary>
        /// <param name="licenseNumber">License number</param>
        /// <param name="dataGatewayId">Data gateway id</param>
        /// <param name="recoveryKey">Recovery key</param>
        public async Task ConfirmGateway(string licenseNumber, Guid dataGatewayId, string recoveryKey, CancellationToken cancellationToken = default)
        {
            if (httpClient == null)
            {
                throw new InvalidOperationException("Client is not configured. Cannot confirm gateway.");
            }

            // The path shape matches InitGateway. Only the action segment differs.
            var requestUri = $"{this.baseUrl}/Gateways('{licenseNumber}')/confirm";
            var requestBody = new GatewayConfirmRequest(dataGatewayId, recoveryKey);

            using StringContent content = new(JsonSerializer.Serialize(requestBody, GatewayConfirmRequestContext.Default.GatewayConfirmRequest), System.Text.Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(requestUri, content, cancellationToken);

            // Any 2xx status counts as confirmed, and the response body is ignored.
            if (!response.IsSuccessStatusCode)
            {
                var string_content = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new InvalidOperationException($"Failed to confirm gateway. Status Code: {response.StatusCode}, Content: {string_content}");
            }
        }

        /// <summary>
        /// Asynchronously retrieves the status of the gateway with the specified license number and machine name.
        /// </summary>
        /// <param name="licenseNumber">License number</param>
        /// <param name="machineName">Machine name</param>
        public async Task<GatewayStatusResponse> StatusGateway(string licenseNumber, string machineName, CancellationToken cancellationToken = default)
        {
            if (httpClient == null)
            {
                throw new InvalidOperationException("Client is not configured. Cannot retrieve gateway status.");
            }

            // The machine name is appended to the query without escaping. Characters such as '&'
            // or spaces reach the server as they stand.
            var requestUri = $"{this.baseUrl}/Gateways('{licenseNumber}')/status?machineName={machineName}";

            var response = await httpClient.GetAsync(requestUri, cancellationToken);
            // The body is read before the status check so both branches can use it.
            var string_content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // The source-generated context reads the names without regard to case.
                return JsonSerializer.Deserialize(string_content, GatewayStatusResponseContext.Default.GatewayStatusResponse) ?? throw new InvalidOperationException("Failed to deserialize response content.");
            }
            else
            {
                throw new InvalidOperationException($"Failed to retrieve gateway status. Status Code: {response.StatusCode}, Content: {string_content}");
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the object and optionally releases the managed resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    httpClient?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
