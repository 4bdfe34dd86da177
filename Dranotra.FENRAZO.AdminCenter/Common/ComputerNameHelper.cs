/*
 * Reads the local machine's name through the Win32 GetComputerNameEx call, asking first for the
 * DNS fully qualified form, then the NetBIOS form, and returning an empty string when both fail.
 * The private reader turns a failed call into null, so the null-coalescing chain in
 * FullComputerName moves on to the next format.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Dranotra.FENRAZO.AdminCenter.Common
{
    public static class ComputerNameHelper
    {
        private enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS = 0,
            ComputerNameDnsHostname = 1,
            ComputerNameDnsDomain = 2,
            ComputerNameDnsFullyQualified = 3
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetComputerNameEx(
            COMPUTER_NAME_FORMAT NameType,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpBuffer,
            ref uint lpnSize);

        public static string FullComputerName()
        {
            // Prefer DNS FQDN; fallback to NetBIOS if the machine isn’t domain-joined
            return GetCN(COMPUTER_NAME_FORMAT.ComputerNameDnsFullyQualified)
                ?? GetCN(COMPUTER_NAME_FORMAT.ComputerNameNetBIOS)
           ?? string.Empty;
        }

        private static string? GetCN(COMPUTER_NAME_FORMAT format)
        {
            // The same 256 sets the builder's capacity and the size passed to the API. The call
            // updates size by ref, but the name is read from the builder, so that updated value
            // goes unused.
            uint size = 256;
            var sb = new StringBuilder((int)size);

            if (!GetComputerNameEx(format, sb, ref size))
                return null;

            return sb.ToString();
        }
    }
}
