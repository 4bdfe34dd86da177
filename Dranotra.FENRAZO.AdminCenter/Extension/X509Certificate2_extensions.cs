using Dranotra.FENRAZO.Shared;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Dranotra.FENRAZO.AdminCenter.Extension
{
    /// <summary>
    /// Provides extension methods for retrieving specific Oid information from an X.509 certificate.
    /// </summary>
    public static class X509Certificate2_extensions
    {
        /// <summary>
        /// True only when the EKU extension lists every given OID. With no OIDs passed it returns
        /// true if the extension exists, and false if it is absent.
        /// </summary>
        public static bool IsEkuPresent(this X509Certificate2 cert, params string[] oidValues)
        {
            // SingleOrDefault throws if the certificate carries more than one EKU extension.
            var ext = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().SingleOrDefault();
            if (ext is null)
                return false;

            // This query is lazy and is enumerated again for each requested OID. Entries with a
            // null Value are dropped first.
            var oids = ext.EnhancedKeyUsages.OfType<Oid>().Where(oid => oid.Value is not null).Select(e => e.Value);
            return oidValues.All(oid => oids.Contains(oid));
        }


        /// <summary>
        /// Retrieves the 8-byte HwDeviceId from the custom Dranotra extension.
        /// Returns <c>null</c> if the certificate does not contain this extension.
        /// </summary>
        /// <param name="cert">The X.509 certificate instance.</param>
        /// <returns>The HwDeviceId as a <see cref="byte"/>, or <c>null</c> if not present.</returns>
        public static byte[]? HwDeviceId(this X509Certificate2 cert)
        {
            // The collection indexer returns null when no extension has this OID.
            X509Extension? ext = cert.Extensions[Oids.Custom.HwDeviceId.Value];

            if (ext is null)
                return null;

            return ext.ReadBytes();
        }

        /// <summary>
        /// Retrieves the 8-byte SwDeviceId from the custom Dranotra extension.
        /// Returns <c>null</c> if the certificate does not contain this extension.
        /// </summary>
        /// <param name="cert">The X.509 certificate instance.</param>
        /// <returns>The SwDeviceId as a <see cref="byte"/>, or <c>null</c> if not present.</returns>
        public static byte[]? SwDeviceId(this X509Certificate2 cert)
        {
            X509Extension? ext = cert.Extensions[Oids.Custom.SwDeviceId.Value];

            if (ext is null)
                return null;

            return ext.ReadBytes();
        }
    }
}
