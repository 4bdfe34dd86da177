/*
 * Extension method that checks whether a certificate's enhanced key usage extension lists every
 * given OID.
 */
using System.Security.Cryptography.X509Certificates;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator.Extensions
{
    public static class X509Certificate2_extensions
    {
        public static bool IsEkuPresent(this X509Certificate2 cert, params string[] oidValues)
        {
            // SingleOrDefault throws InvalidOperationException when the certificate carries more
            // than one EKU extension; with none the result is false.
            var ekuExt = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().SingleOrDefault();
            if (ekuExt == null)
                return false;
            var oids = ekuExt.EnhancedKeyUsages
                .OfType<System.Security.Cryptography.Oid>()
                .Where(oid => oid.Value != null)
                .Select(e => e.Value);
            // Every requested OID must be present, and an empty oidValues list yields true once
            // the extension exists.
            return oidValues.All(oid => oids.Contains(oid));
        }
    }
}
