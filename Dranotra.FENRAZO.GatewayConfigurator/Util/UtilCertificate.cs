using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator.Util
{
    /// <summary>
    /// UtilCertificate
    /// </summary>
    public static class UtilCertificate
    {
        /// <summary>
        /// Removes any existing certificate with the same subject name before adding the new certificate to the current user store.
        /// </summary>
        public static void InstallInCertStore(X509Certificate2 certificate)
        {
            using X509Store store = new(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            // Cerca cert precedenti con lo stesso subject
            var existing = store.Certificates
                .Find(X509FindType.FindBySubjectName, Constants.CertName, validOnly: false);

            // Every match is removed, including expired ones, because validOnly is false, so
            // at most the new certificate remains.
            foreach (var c in existing)
            {
                store.Remove(c);
                c.Dispose();
            }

            // Aggiungi il nuovo certificato al store
            store.Add(certificate);
        }

        /// <summary>
        /// Removes certificates with the subject name 'Dranotra Device Gateway Id' from the current user's certificate store.
        /// </summary>
        public static void RemoveFromCertStore()
        {
            using X509Store store = new(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);

            // The subject lookup is a substring match, so this removes every certificate whose
            // subject contains this name.
            var existing = store.Certificates.Find(X509FindType.FindBySubjectName, Constants.CertName, validOnly: false);

            foreach (var c in existing)
            {
                store.Remove(c);
                c.Dispose();
            }
        }
    }
}
