/*
 * Wraps calls to the FENRAZO HTTP service over mutual TLS. The constructor finds the device
 * certificate, attaches it to the handler and fixes the base address, a version header and a
 * ten-minute timeout, so creating the client fails when no certificate exists. Each operation
 * builds a URL keyed by license number, sends JSON where needed, and on success deserializes the
 * body case-insensitively. Otherwise it turns the status and body into an ApiClientException
 * through ApiErrorFactory. Long jobs are followed by reading server-sent event lines until one
 * reports an error or completion, and admin calls add an API key from a user-level environment
 * variable plus a user@machine header.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Dranotra.FENRAZO.AdminCenter.Extension;
using Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.Databases;
using Dranotra.FENRAZO.Shared;
using Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.HealthCheck;
using Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.License;

namespace Dranotra.FENRAZO.AdminCenter.Infrastructure;

internal class DranotraFENRAZOClient : IDisposable
{
    /// <summary>
    /// Any constructed instance has a non-null httpClient, because the constructor either assigns
    /// it or throws.
    /// </summary>
    public bool IsUsable => httpClient != null;

    private readonly HttpClient httpClient;

    /// <summary>
    /// Kept so several methods can build absolute URLs themselves instead of resolving relative
    /// paths against BaseAddress.
    /// </summary>
    private readonly string baseUrl = string.Empty;

    /// <summary>
    /// One shared instance, so every response deserialization uses the same case-insensitive
    /// property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    public DranotraFENRAZOClient()
    {
        // Construction throws here if FindCert returns null, so no instance exists without a
        // client certificate.
        var cert = CertificateManager.FindCert() ?? throw new InvalidOperationException("mTLS certificate with subject name 'Dranotra Device Id' not found in LocalMachine\\My store.");
        baseUrl = Util.GetUrlFenrazo();
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        var handler = new HttpClientHandler();
        handler.ClientCertificates.Add(cert);
        httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl.EnsureTrailingSlash()),
        };
        httpClient.DefaultRequestHeaders.Add("x-dranotra-admcenter-version", v?.ToString());
        httpClient.Timeout = TimeSpan.FromMinutes(10);
    }

    public async Task<bool> HealthCheck()
    {
        if (httpClient == null)
        {
            throw new InvalidOperationException("Client is not configured. Cannot perform health check.");
        }
        var requestUrl = "AuthorizationCheck";
        var response = await httpClient.GetAsync(requestUrl);
        var responseContent = await response.Content.ReadAsStringAsync();

        // Only an exact 200 counts as healthy, so other 2xx codes such as 204 return false. Errors
        // are not thrown here.
        return response.StatusCode == System.Net.HttpStatusCode.OK;
    }

    public async Task<AboutInfoResponse> AboutInfo(Version adminCenterVersion)
    {
        if (httpClient == null)
        {
            throw new InvalidOperationException("Client is not configured. Cannot perform health check.");
        }
        var requestUrl = $"AboutInfo?AdminCenterVersion={adminCenterVersion}";
        var response = await httpClient.GetAsync(requestUrl);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            // A body that is literally JSON null deserializes to null and is turned into an
            // InvalidOperationException, not returned.
            return JsonSerializer.Deserialize<AboutInfoResponse>(responseContent, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize response content.");
        }

        // GetAsync buffers the content by default, so CreateApiExceptionAsync can read the body
        // again for the error details.
        throw await CreateApiExceptionAsync(response, "Recupero informazioni applicazione", requestUrl);
    }

    public async Task<GatewayStatusResponse> StatusGateway(string licenseNumber, string machineName, CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
        {
            throw new InvalidOperationException("Client is not configured. Cannot retrieve gateway status.");
        }

        // The values go in as given, so license "L1" and machine "PC1" produce
        // "{baseUrl}/Gateways('L1')/status?machineName=PC1".
        var requestUrl = $"{baseUrl}/Gateways('{licenseNumber}')/status?machineName={machineName}";
        var response = await httpClient.GetAsync(requestUrl, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return JsonSerializer.Deserialize<GatewayStatusResponse>(responseContent, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize response content.");
        }

        throw await CreateApiExceptionAsync(response, "Recupero stato gateway", requestUrl, cancellationToken);
    }

    public async Task<RegisterLicenseResponse> RegisterLicense(DranotraEnvironmentInfo dranotraEnvInfo,
        CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
        {
            throw new InvalidOperationException("Client is not configured. Cannot register database.");
        }

        var requestUrl = baseUrl + "/Licenses('" + dranotraEnvInfo.LicenseNumber + "')";

        // Serialized with default options, so the JSON keeps these PascalCase names, for example
        // "ComputerName".
        var request = new
        {
            ComputerName = dranotraEnvInfo.ComputerName,
            SqlServerName = dranotraEnvInfo.SqlServerName,
            SqlServerGuid = dranotraEnvInfo.SqlServerBrokerGuid,
            Modules = dranotraEnvInfo.Modules
        };

        var json = JsonSerializer.Serialize(request);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        // PUT on the license resource, keyed by the license number in the URL.
        var response = await httpClient.PutAsync(requestUrl, content, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return JsonSerializer.Deserialize<RegisterLicenseResponse>(responseContent, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize response content.");
        }

        throw await CreateApiExceptionAsync(response, "Registrazione licenza", requestUrl, cancellationToken);
    }

    public async Task<LicenseStatusResponse> StatusLicense(string licenseNumber,
        CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
        {
            throw new InvalidOperationException("Client is not configured. Cannot register database.");
        }

        // Same key form as the gateway call, for example "{baseUrl}/Licenses('L1')/status".
        var requestUrl = baseUrl + "/Licenses('" + licenseNumber + "')/status";
        var response = await httpClient.GetAsync(requestUrl, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return JsonSerializer.Deserialize<LicenseStatusResponse>(responseContent, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize response content.");
        }

        throw await CreateApiExceptionAsync(response, "Recupero stato licenza", requestUrl, cancellationToken);
    }

    public async Task<RegisterDatabaseResponse> RegisterDatabase(DranotraEnvironmentInfo dranotraEnvInfo,
        DranotraCompanyInfo dranotraCompanyInfo,
        CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
        {
            throw new InvalidOperationException("Client is not configured. Cannot register database.");
        }

        // Registration goes to the v2 route with a "/register" action. The license number keys the
        // URL, and the body identifies the server and the database.
        var requestUrl = baseUrl + "/v2/Databases('" + dranotraEnvInfo.LicenseNumber + "')/register";

        var request = new RegisterDatabaseRequest
        {
            SqlServerName = dranotraEnvInfo.SqlServerName,
            SqlServerGuid = dranotraEnvInfo.SqlServerBrokerGuid.ToString(),
            DatabaseName = dranotraCompanyInfo.DbName,
            DatabaseCreationDate = dranotraCompanyInfo.DbCreationDate,
            CompanyName = dranotraCompanyInfo.CompanyName,
            CompanyVatCode = dranotraCompanyInfo.CompanyVatCode
        };

        var json = JsonSerializer.Serialize(request);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await httpClient.PostAsync(requestUrl, content, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return JsonSerializer.Deserialize<RegisterDatabaseResponse>(responseContent, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize response content.");
        }

        throw await CreateApiExceptionAsync(response, "Attivazione ambiente Business Intelligence", requestUrl, cancellationToken);
    }

    public async Task<List<DatabaseDetailResponse>> ListDatabases(string licenseNumber, CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
        {
            throw new InvalidOperationException("Client is not configured. Cannot register database.");
        }

        // The response is a JSON array, and an empty array yields an empty list. A JSON null body
        // throws instead.
        var requestUrl = baseUrl + "/Databases('" + licenseNumber + "')";

        var response = await httpClient.GetAsync(requestUrl, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return JsonSerializer.Deserialize<List<DatabaseDetailResponse>>(responseContent, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize response content.");
        }

        throw await CreateApiExceptionAsync(response, "Recupero elenco ditte", requestUrl, cancellationToken);
    }

    public async Task<UnregisterDatabaseResponse> UnregisterDatabase(DranotraEnvironmentInfo dranotraEnvInfo,
        DranotraCompanyInfo dranotraCompanyInfo,
        CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
        {
            throw new InvalidOperationException("Client is not configured. Cannot unregister database.");
        }

        var requestUrl = baseUrl + "/v2/Databases('" + dranotraEnvInfo.LicenseNumber + "')/unregister";

        var request = new UnregisterDatabaseRequest
        {
            SqlServerName = dranotraEnvInfo.SqlServerName,
            SqlServerGuid = dranotraEnvInfo.SqlServerBrokerGuid.ToString(),
            DatabaseName = dranotraCompanyInfo.DbName
        };

        var json = JsonSerializer.Serialize(request);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await httpClient.PostAsync(requestUrl, content, cancellationToken);

        // Unlike the other calls, this one checks the status before reading the body on success,
        // and it passes the token to that read.
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, "Disattivazione ambiente Business Intelligence", requestUrl, cancellationToken);
        }

        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
        // A literal JSON null yields a default response object instead of an error. An empty body
        // still makes Deserialize throw a JsonException.
        return JsonSerializer.Deserialize<UnregisterDatabaseResponse>(responseContent, JsonOptions)
            ?? new UnregisterDatabaseResponse();
    }

    public async Task<TestConnectionResponse> TestConnection(DranotraEnvironmentInfo dranotraEnvInfo,
        string dbName,
        CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
        {
            throw new InvalidOperationException("Client is not configured. Cannot register database.");
        }

        // Uses the v1 Databases route with a "/testconnection" action. The body names the server,
        // the broker GUID and the database to probe.
        var requestUrl = baseUrl + "/Databases('" + dranotraEnvInfo.LicenseNumber + "')/testconnection";

        var request = new TestConnectionRequest
        {
            SqlServerName = dranotraEnvInfo.SqlServerName,
            SqlServerGuid = dranotraEnvInfo.SqlServerBrokerGuid.ToString(),
            DatabaseName = dbName
        };

        var json = JsonSerializer.Serialize(request);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");

        var response = await httpClient.PostAsync(requestUrl, content, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            return JsonSerializer.Deserialize<TestConnectionResponse>(responseContent, JsonOptions)
                ?? throw new InvalidOperationException("Failed to deserialize response content.");
        }

        throw await CreateApiExceptionAsync(response, "Test connessione database", requestUrl, cancellationToken);
    }

    /// <summary>
    /// This is the shape of each admin stream event. Level falls back to "Info" and Message to
    /// empty when the event JSON omits them.
    /// </summary>
    public sealed class SseAdminProgressEvent
    {
        public int Percent { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Level { get; set; } = "Info";
        public bool IsCompleted { get; set; }
        public bool IsError { get; set; }
    }

    /// <summary>
    /// Job events have no Level, and only Percent and Message are forwarded to the caller's
    /// callback.
    /// </summary>
    private sealed class SseJobEvent
    {
        public int Percent { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool IsCompleted { get; set; }
        public bool IsError { get; set; }
    }

    /// <summary>
    /// Unlike the other calls, a failed HTTP status here is returned as (false, message) instead of
    /// thrown. The relative URL resolves against BaseAddress.
    /// </summary>
    public async Task<(bool IsCompleted, string? ErrorMessage)> StreamJobProgressAsync(string licenseNumber, string operationId, Action<int, string> onProgress, CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
            throw new InvalidOperationException("Client is not configured. Cannot stream job progress.");

        var requestUrl = $"Databases('{licenseNumber}')/jobs('{operationId}')/stream";
        
        // ResponseHeadersRead returns as soon as headers arrive, so events can be read while the
        // server is still writing the body.
        using var response = await httpClient.GetAsync(requestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return (false, $"Impossibile avviare lo streaming SSE. Status: {response.StatusCode}");
        }

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);

        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            // A null line means the server closed the stream.
            if (line == null) break;

            // Only "data: " lines are parsed. Event names, comments and the blank lines between
            // events are skipped. For example, `data: {"percent":40,"message":"Copia"}` calls
            // onProgress(40, "Copia") and keeps reading.
            if (line.StartsWith("data: "))
            {
                var data = line.Substring("data: ".Length);
                // Malformed JSON in a data line throws a JsonException out of this method.
                var progress = JsonSerializer.Deserialize<SseJobEvent>(data, JsonOptions);
                if (progress != null)
                {
                    // The callback runs before the error and completion checks, so the caller also
                    // sees the final event's percent and message.
                    onProgress(progress.Percent, progress.Message);
                    if (progress.IsError) return (false, progress.Message);
                    if (progress.IsCompleted) return (true, null);
                }
            }
        }

        // Reached on end of stream or cancellation before the server marked the job completed:
        // the job did not finish here, so it is reported as a failure.
        return (false, "Lo streaming SSE si è interrotto prima del completamento dell'operazione.");
    }

    #region Admin API Key Operations

    /// <summary>
    /// The key is read from the user-level environment on every access, so a key set after the
    /// client was created is picked up.
    /// </summary>
    public bool HasAdminApiKey => !string.IsNullOrWhiteSpace(GetAdminApiKey());

    private static string? GetAdminApiKey() => Environment.GetEnvironmentVariable("DRANOTRA_FENRAZO_ADMIN_KEY", EnvironmentVariableTarget.User);

    /// <summary>
    /// For user Admin on machine SRV01, this sends "Admin@SRV01".
    /// </summary>
    private static string GetAdminUser() => Environment.UserName + "@" + Environment.MachineName;

    public async Task<bool> CheckAdminAuthorizationAsync(CancellationToken cancellationToken = default)
    {
        // Returns false without any network call when no key is set.
        if (httpClient == null || !HasAdminApiKey)
            return false;

        var adminKey = GetAdminApiKey()!;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "Admin/authorize");
            request.Headers.Add("X-API-KEY", adminKey);
            request.Headers.Add("X-Admin-User", GetAdminUser());
            using var response = await httpClient.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any exception, including network failure or cancellation, becomes false. Callers
            // cannot tell an unauthorized key from an unreachable server.
            return false;
        }
    }

    /// <summary>
    /// Both sync-start methods read only the job Id from their response, so they share this shape.
    /// </summary>
    private sealed class StartSyncAllJobResponse
    {
        public Guid Id { get; set; }
    }

    public async Task<Guid?> StartSyncAllWorkspacesAsync(CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
            throw new InvalidOperationException("Client is not configured.");

        var adminKey = GetAdminApiKey() ?? throw new InvalidOperationException("Admin client is not configured.");
        // The server receives an empty JSON object as the body.
        var content = new StringContent("{}", Encoding.UTF8, "application/json");

        using var request = new HttpRequestMessage(HttpMethod.Post, "Admin/syncronize/all");
        request.Headers.Add("X-API-KEY", adminKey);
        request.Headers.Add("X-Admin-User", GetAdminUser());
        request.Content = content;
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check. On failure, CreateApiExceptionAsync reads the
        // buffered content again.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw await CreateApiExceptionAsync(response, "Avvio sincronizzazione completa", "Admin/syncronize/all", cancellationToken);

        // A JSON null body gives null instead of throwing. The returned Id is the operation id for
        // StreamSyncAllProgressAsync.
        return JsonSerializer.Deserialize<StartSyncAllJobResponse>(json, JsonOptions)?.Id;
    }

    public async Task<Guid?> StartSyncWorkspaceAsync(string licenseNumber, int deviceId, int databaseId, CancellationToken cancellationToken = default)
    {
        if (httpClient == null)
            throw new InvalidOperationException("Client is not configured.");

        var adminKey = GetAdminApiKey() ?? throw new InvalidOperationException("Admin client is not configured.");
        // Serialized with default options, so deviceId 5 and databaseId 12 become
        // {"DeviceId":5,"DatabaseId":12}.
        var payload = JsonSerializer.Serialize(new { DeviceId = deviceId, DatabaseId = databaseId });
        using var request = new HttpRequestMessage(HttpMethod.Post, "Admin('" + licenseNumber + "')/syncronize");
        request.Headers.Add("X-API-KEY", adminKey);
        request.Headers.Add("X-Admin-User", GetAdminUser());
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await httpClient.SendAsync(request, cancellationToken);
        var json = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw await CreateApiExceptionAsync(response, "Avvio sincronizzazione workspace", "Admin('" + licenseNumber + "')/syncronize", cancellationToken);

        return JsonSerializer.Deserialize<StartSyncAllJobResponse>(json, JsonOptions)?.Id;
    }

    public async Task<(bool IsCompleted, string? ErrorMessage)> StreamSyncWorkspaceProgressAsync(string licenseNumber, string operationId, Action<SseAdminProgressEvent> onEvent, CancellationToken cancellationToken = default)
    {
        // License "L1" and operation "abc" give "Admin('L1')/syncronize('abc')/stream".
        var relative = $"Admin('{licenseNumber}')/syncronize('{operationId}')/stream";
        return await StreamAdminSseAsync(relative, onEvent, cancellationToken);
    }

    public async Task<(bool IsCompleted, string? ErrorMessage)> StreamSyncAllProgressAsync(string operationId, Action<SseAdminProgressEvent> onEvent, CancellationToken cancellationToken = default)
    {
        // Operation "abc" gives "Admin/syncronize/all('abc')/stream".
        var relative = "Admin/syncronize/all('" + operationId + "')/stream";
        return await StreamAdminSseAsync(relative, onEvent, cancellationToken);
    }

    /// <summary>
    /// Follows the same reading loop as StreamJobProgressAsync, but it sends the admin headers,
    /// throws when no key is set, and passes whole events to the callback. Events that deserialize
    /// to null are skipped.
    /// </summary>
    private async Task<(bool IsCompleted, string? ErrorMessage)> StreamAdminSseAsync(string relativeUrl, Action<SseAdminProgressEvent> onEvent, CancellationToken cancellationToken)
    {
        if (httpClient == null)
            throw new InvalidOperationException("Client is not configured.");

        var adminKey = GetAdminApiKey() ?? throw new InvalidOperationException("Admin client is not configured.");

        using var request = new HttpRequestMessage(HttpMethod.Get, relativeUrl);
        request.Headers.Add("X-API-KEY", adminKey);
        request.Headers.Add("X-Admin-User", GetAdminUser());
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        if (!response.IsSuccessStatusCode)
            return (false, $"Impossibile avviare lo streaming SSE. Status: {response.StatusCode}");

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream);

        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line == null) break;

            if (line.StartsWith("data: "))
            {
                var data = line.Substring("data: ".Length);
                var progress = JsonSerializer.Deserialize<SseAdminProgressEvent>(data, JsonOptions);
                if (progress == null) continue;

                onEvent(progress);

                if (progress.IsError) return (false, progress.Message);
                if (progress.IsCompleted) return (true, null);
            }
        }

        return (false, "Lo streaming SSE si è interrotto prima del completamento dell'operazione.");
    }

    #endregion

    private static JsonSerializerOptions CreateJsonOptions()
        => new()
        {
            PropertyNameCaseInsensitive = true
        };

    private static async Task<ApiClientException> CreateApiExceptionAsync(
        HttpResponseMessage response,
        string operation,
        string endpoint,
        CancellationToken cancellationToken = default)
    {
        // The token applies to reading the error body, so cancellation here throws instead of
        // producing an ApiClientException.
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
        // The exception is returned, not thrown, so callers write "throw await" and keep the throw
        // visible at the call site.
        return ApiErrorFactory.Create(operation, endpoint, response.StatusCode, responseContent);
    }

    /// <summary>
    /// The disposedValue flag makes repeated calls harmless. The HttpClient, and with it the
    /// handler, is released only on the disposing path.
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

    bool disposedValue;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
