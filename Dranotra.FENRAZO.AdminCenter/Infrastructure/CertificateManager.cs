/*
 * Finds a client certificate in the local machine's personal store and reads the hardware and
 * software device identifiers carried in its extensions. It reports both identifiers as hex
 * strings and flags the device as enrolled when the hardware identifier is neither empty nor all
 * zeros. DataGatewayStatusResult is a plain settable holder for installation, version and message
 * state.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dranotra.FENRAZO.AdminCenter.Extension;
using static Dranotra.FENRAZO.Shared.Oids;

namespace Dranotra.FENRAZO.AdminCenter.Infrastructure;

internal class CertificateManager
{
    internal static X509Certificate2? FindCert()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);

        // The search uses validOnly false, so chain validation is skipped and expiry is the only
        // date check. Among the matches that carry both device-id extensions and the required EKU,
        // the one with the latest NotBefore wins. If nothing matches, the result is null.
        return store.Certificates
            .Find(X509FindType.FindBySubjectName, "Dranotra Device Id", validOnly: false)
            .Where(c => new DateTimeOffset(c.NotAfter) > DateTimeOffset.UtcNow)
            .Where(c => c.Extensions.Any(e => e.Oid?.Value == Custom.HwDeviceId.Value))
            .Where(c => c.Extensions.Any(e => e.Oid?.Value == Custom.SwDeviceId.Value))
            .Where(c => c.IsEkuPresent(Custom.DranotraSqlClient.Value))
            .OrderByDescending(c => c.NotBefore)
            .FirstOrDefault();
    }

    internal static (string Hw, string Sw, bool IsEnrolled) GetDeviceIdsFromCert(X509Certificate2 cert)
    {
        var hwBytes = cert.HwDeviceId();
        var swBytes = cert.SwDeviceId();
        // Convert.ToHexString gives uppercase hex with no separators, so bytes 0x0A,0xFF become
        // "0AFF".
        var hw = Convert.ToHexString(hwBytes);
        var sw = Convert.ToHexString(swBytes);
        var isEnrolled = !IsAllZeroOrEmpty(hwBytes);
        return (hw, sw, isEnrolled);
    }

    internal static bool IsAllZeroOrEmpty(byte[] bytes)
    {
        // Null and zero-length arrays both count as all-zero, so either one yields true and marks
        // the device as not enrolled.
        if (bytes == null || bytes.Length == 0) return true;
        return bytes.All(b => b == 0);
    }
}

internal class DataGatewayStatusResult
{
    public bool IsInstalled { get; set; }

    public string CurrentVersion { get; set; }

    public string LatestVersion { get; set; }

    public bool UpdateAvailable { get; set; }

    public string Message { get; set; }
}
