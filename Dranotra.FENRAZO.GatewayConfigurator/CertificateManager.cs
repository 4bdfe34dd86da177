using Dranotra.FENRAZO.Shared;
using Dranotra.FENRAZO.DranotraGatewayConfigurator.Extensions;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator
{
    /// <summary>
    /// Locates the device certificate that DranotraFENRAZOClient presents for mutual TLS.
    /// </summary>
    internal class CertificateManager
    {
        /// <summary>
        /// Finds the most recently issued valid certificate with the subject name
        /// 'Dranotra Device Id', the expected DRANOTRA extensions and the DRANOTRA Sql EKU present at 
        /// the local machine certificate store path.
        /// </summary>
        /// <param name="useCurrentUserStore">This parameter exist because the browser runs with LocalService identity,
        /// hence the certificate is assigned at LocalMachine store to permit find later</param>
        [ExcludeFromCodeCoverage]
        internal static X509Certificate2? FindCert(bool useCurrentUserStore = false)
        {
            using X509Store store = new(StoreName.My, useCurrentUserStore ? StoreLocation.CurrentUser : StoreLocation.LocalMachine);
            // Read-only access is enough, since the store is only searched.
            store.Open(OpenFlags.ReadOnly);

            // Candidates must match the subject, pass chain validation (validOnly) and be
            // unexpired. They must also carry both device-id extensions and the Sql EKU. When
            // several match, the newest NotBefore wins. The result is null when none match.
            return store.Certificates
                .Find(X509FindType.FindBySubjectName, Constants.DranotraDeviceId, validOnly: true)
                .Where(c => c.NotAfter > DateTimeOffset.UtcNow)
                .Where(c => c.Extensions.Any(e => e.Oid?.Value == Oids.Custom.HwDeviceId.Value))
                .Where(c => c.Extensions.Any(e => e.Oid?.Value == Oids.Custom.SwDeviceId.Value))
                .Where(c => c.IsEkuPresent(Oids.Custom.DranotraSqlClient.Value))
                .OrderByDescending(c => c.NotBefore)
                .FirstOrDefault();
        }
    }
}
