using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Dranotra.FENRAZO.Shared
{
    /// <summary>
    /// Certificate oid
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class Oids
    {
        /// <summary>
        /// Standard
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static class Standard
        {
            /// <summary>
            /// Enhanced Key Usage: Server Authentication Oid
            /// </summary>
            public static readonly Oid ServerAuthentication = new("1.3.6.1.5.5.7.3.1");
            /// <summary>
            /// Enhanced Key Usage: Client Authentication Oid
            /// </summary>
            public static readonly Oid ClientAuthentication = new("1.3.6.1.5.5.7.3.2");
            /// <summary>
            /// Enhanced Key Usage: Code Signing Oid
            /// </summary> 
            public static readonly Oid CodeSigning = new("1.3.6.1.5.5.7.3.3");
            /// <summary>
            /// Enhanced Key Usage: Document Signing Oid
            /// </summary>
            public static readonly Oid DocumentSigning = new("1.3.6.1.4.1.311.10.3.12");
        }

        /// <summary>
        /// Custom
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static class Custom
        {
            /// <summary>
            /// PEN
            /// </summary>
            public const int PENWkGlobal = 98765;

            #region Current Dranotra subset

            /// <summary>
            /// DranotraExtensionIds
            /// </summary>
            internal enum DranotraExtensionIds
            {
                /// <summary>
                /// The numeric value is the last arc of the OID, so renumbering changes the OIDs
                /// that certificates must carry.
                /// </summary>
                HwDeviceId = 1,
                SwDeviceId = 2,
                DranotraServerSql = 10,
                DranotraServerWeb = 11,
                DranotraClientWin = 12
            }

            /// <summary>
            /// CountriesArcs
            /// </summary>
            internal enum CountryArcs
            {
                /// <summary>
                /// Only IT is used in BuildDranotraOid. It becomes the arc after the enterprise number.
                /// </summary>
                IT = 502,
                DE = 107,
                SP = 408,
                UK = 280,
                US = 488
            }

            /// <summary>
            /// ProductArcs
            /// </summary>
            internal enum ProductArcs
            {
                Dranotra = 104
            }

            public static readonly Oid? HwDeviceId = new(BuildDranotraOid(DranotraExtensionIds.HwDeviceId), "Device Id hw");
            public static readonly Oid? SwDeviceId = new(BuildDranotraOid(DranotraExtensionIds.SwDeviceId), "Device Id sw");

            public static readonly Oid? DranotraSqlClient = new(BuildDranotraOid(DranotraExtensionIds.DranotraServerSql), "Dranotra Server Sql");
            public static readonly Oid? DranotraWebClient = new(BuildDranotraOid(DranotraExtensionIds.DranotraServerWeb), "Dranotra Server Web");
            public static readonly Oid? DranotraWinClient = new(BuildDranotraOid(DranotraExtensionIds.DranotraClientWin), "Dranotra Client Win");

            #endregion

            /// <summary>
            /// RegisterFriendlyName only acts on OIDs in this list.
            /// </summary>
            internal static Oid?[] AllOids = [HwDeviceId, SwDeviceId, DranotraWinClient, DranotraSqlClient, DranotraWebClient];


            #region Builders

            /// <summary>
            /// Prefix oids to custom products
            /// </summary>
            private static string BuildOid(params int[] parts)
            {
                // Joins the arcs into dotted form, for example (1, 3, 6) becomes "1.3.6".
                return string.Join('.', parts);
            }

            /// <summary>
            /// Prefix oids to Dranotra Italy products
            /// </summary>
            private static string BuildDranotraOid(DranotraExtensionIds value)
            {
                // Builds the OID under the private-enterprise arc 1.3.6.1.4.1. For HwDeviceId the
                // result is 1.3.6.1.4.1.98765.502.104.1.
                return BuildOid(1, 3, 6, 1, 4, 1, PENWkGlobal, (int)CountryArcs.IT, (int)ProductArcs.Dranotra, (int)value);
            }

            #endregion
        }

        /// <summary>
        /// Registers a friendly name for a custom OID in the Windows registry so Windows recognizes the name instead of the raw OID.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static Oid RegisterFriendlyName(this Oid oid)
        {
            // Contains compares Oid references, so only the static instances above match. A new
            // Oid with the same value does not.
            if (Custom.AllOids.Contains(oid))
            {
                try
                {
                    // Register the friendly name in the Windows registry
                    var keyPath = @"SOFTWARE\Microsoft\Cryptography\OID\EncodingType 0\CryptDllFindOIDInfo";

                    using RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true);

                    // OpenSubKey returns null if the key is missing, and then nothing is written.
                    if (key != null)
                    {
                        // Create a subkey for this OID in group 6, the extension group
                        var oidKeyPath = $"{oid.Value}!6";

                        using RegistryKey oidKey = key.CreateSubKey(oidKeyPath);

                        // Set the friendly name value
                        oidKey?.SetValue("Name", oid.FriendlyName, RegistryValueKind.String);
                    }
                }
                catch
                {
                    // Ignore if cannot write to registry (may require admin rights)
                }
            }

            return oid;
        }

    }

}
