/*
 * Drives gateway setup from start to finish. It reads the gateway status through the
 * certificate-authenticated API client, then requests an init package encrypted to a freshly made
 * RSA key pair and decrypts it. It runs one of two embedded PowerShell association scripts, chosen
 * by whether the package carries a certificate and password, and then reads the status again and
 * confirms the gateway. The recovery key comes from the package or a new GUID and is passed
 * unchanged to both the script and the confirm call. Configure catches every failure, prints it
 * and returns false.
 */
using Dranotra.FENRAZO.Shared;
using Dranotra.FENRAZO.DranotraGatewayConfigurator.DTO;
using Dranotra.FENRAZO.DranotraGatewayConfigurator.Util;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator
{
    internal class GatewayConfigurator
    {
        /// <summary>
        /// Returns true only when the second status read reports a gateway id and the confirm call
        /// succeeds; a status without an id after the script ran yields false with no ERROR line.
        /// </summary>
        public async Task<bool> Configure(string licenseNumber, string gatewayName, string machineName, bool forceReconfigure, string baseUrlApi)
        {
            try
            {
                // The constructor throws when no matching device certificate is in the local
                // machine store; the catch below reports that as an ERROR line.
                DranotraFENRAZOClient client = new(baseUrlApi);

                Console.WriteLine("Checking the gateway status...");
                var gatewayStatus = await client.StatusGateway(licenseNumber, machineName);

                if (gatewayStatus == null)
                {
                    throw new Exception("Unable to verify the gateway status: check the API connection and update the gateway status.");
                }

                // Stops before any key pair is made or any init request is sent, because the
                // scripts receive this list as the permitted identities.
                if (gatewayStatus.PrincipalObjectIds.Count == 0)
                {
                    throw new Exception("Configuration error: Permitted identities aren't configured. Please contact service administrator.");
                }

                // A new pair is made on every run; the public half goes to the server, and the
                // private half stays in memory only to decrypt the returned package.
                var initKeyPair = UtilEncrypt.CreateRsaKeyPair();

                var initResponse = await client.InitGateway(licenseNumber, initKeyPair.Public);

                MemoryStream stream = new(initResponse);
                stream.Seek(0, SeekOrigin.Begin);

                // Throws NotSupportedException when the package version is not 1.0.0; errors from
                // the decryption helpers also end in the catch below.
                GatewayInitConfigReader cfg = GatewayInitConfigReader.Load(stream, initKeyPair.Private);
                var recoveryKey = cfg.GatewayRecoveryKey;

                // A missing or blank recovery key is replaced by a random GUID string.
                if (string.IsNullOrWhiteSpace(recoveryKey))
                {
                    recoveryKey = Guid.NewGuid().ToString();
                }

                // The login route is taken when the certificate bytes are null or empty, or when
                // the password is null or empty; only a package with both takes the certificate
                // route, which also needs ApplicationId and TenantId.
                if (cfg.CertificateContent == null || cfg.CertificateContent.Length == 0 || string.IsNullOrEmpty(cfg.CertificatePassword))
                {
                    Console.WriteLine("Associate Data Gateway with user login...");

                    await ConfigureWithLogin(licenseNumber, gatewayName, forceReconfigure, gatewayStatus.PrincipalObjectIds, recoveryKey);
                }
                else
                {
                    Console.WriteLine("Associate Data Gateway without user login...");

                    // Loads the PKCS#12 bytes with the decrypted password; a wrong password makes
                    // the load throw before the id check below runs.
                    var certGateway = X509CertificateLoader.LoadPkcs12(cfg.CertificateContent, cfg.CertificatePassword, X509KeyStorageFlags.DefaultKeySet);

                    if (string.IsNullOrEmpty(cfg.ApplicationId) || string.IsNullOrEmpty(cfg.TenantId))
                    {
                        throw new Exception("Configuration error: Configuration properties are missing in the gateway initialization config. Please contact service administrator.");
                    }

                    await ConfigureWithCertificate(licenseNumber, gatewayName, forceReconfigure, certGateway, gatewayStatus.PrincipalObjectIds, cfg.ApplicationId, cfg.TenantId, recoveryKey);
                }

                Console.WriteLine("Verifying gateway status...");
                // Status is read again because the gateway id is expected only after the
                // association script has run; the first result cannot be reused.
                gatewayStatus = await client.StatusGateway(licenseNumber, machineName);

                if (gatewayStatus != null)
                {
                    if (gatewayStatus.GatewayId.HasValue)
                    {
                        Console.WriteLine("Confirming gateway configuration...");
                        // Sends the same recovery key that was given to the script.
                        await client.ConfirmGateway(licenseNumber, gatewayStatus.GatewayId.Value, recoveryKey);
                        Console.WriteLine("Gateway configuration completed successfully.");

                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// This method configures the gateway with the specified license number and gateway name, ensuring that only the provided principal object IDs are allowed, and optionally forcing reconfiguration if the gateway already exists.
        /// </summary>
        private async Task ConfigureWithLogin(string licenseNumber, string gatewayName, bool forceReconfigure, List<Guid> principalObjectIds, string recoveryKey)
        {
            // Declared outside the try so the finally block can delete whatever was extracted even
            // when extraction or the script fails; an empty path makes DeleteFile return false
            // without doing anything.
            var tempScriptPath = string.Empty;

            try
            {
                var tempScriptInfo = await UtilPowershell.ExtractPowerShellScript("DataGatewayAssociateLogin.ps1");
                tempScriptPath = tempScriptInfo.Path;

                if (!File.Exists(tempScriptPath))
                {
                    throw new Exception("Unable to create the temporary file for the association script.");
                }

                // Free-text values are quoted after SanitizeArgument, so a name ab"c\ is passed as
                // -GatewayName "abc".
                StringBuilder sbArgs = new();
                sbArgs.Append($"-GatewayName \"{SanitizeArgument(gatewayName)}\" ");
                sbArgs.Append($"-RecoveryKey \"{SanitizeArgument(recoveryKey)}\" ");
                // Duplicate ids are dropped and the rest are comma-joined into one quoted
                // argument, so the ids A, A and B give "A,B".
                sbArgs.Append($"-GatewayPrincipalObjectIds \"{string.Join<Guid>(',', principalObjectIds.Distinct())}\" ");
                sbArgs.Append($"-ExpectedTenantDomain \"tenant-domain.example\" "); 

                // The switch is added only when true; when it is false, the script gets no
                // ForceReconfigure argument at all.
                if (forceReconfigure)
                {
                    sbArgs.Append($"-ForceReconfigure{UtilPowershell.GetBooleanAsString(forceReconfigure)} ");
                }

                // Each output line of the script is passed to AppendLine and written to the
                // console.
                await UtilPowershell.RunScriptAsync(tempScriptPath, sbArgs.ToString(), AppendLine);
            }
            finally
            {
                UtilFile.DeleteFile(tempScriptPath);
            }
        }

        /// <summary>
        /// This method configures the gateway using the specified certificate, ensuring that only the provided principal object IDs are allowed, and optionally forcing reconfiguration if the gateway already exists.
        /// </summary>
        private async Task ConfigureWithCertificate(string licenseNumber, string gatewayName, bool forceReconfigure, X509Certificate2 certGateway, List<Guid> principalObjectIds, string applicationId, string tenantId, string recoveryKey)
        {
            var tempScriptPath = string.Empty;

            try
            {
                var tempScriptInfo = await UtilPowershell.ExtractPowerShellScript("DataGatewayAssociate.ps1");
                tempScriptPath = tempScriptInfo.Path;

                if (!File.Exists(tempScriptPath))
                {
                    throw new Exception("Unable to create the temporary file for the association script.");
                }

                // Removes any earlier certificate with the same subject from the current user
                // store and adds this one; the script then receives only the thumbprint.
                UtilCertificate.InstallInCertStore(certGateway);

                StringBuilder sbArgs = new();
                sbArgs.Append($"-GatewayName \"{SanitizeArgument(gatewayName)}\" ");
                sbArgs.Append($"-RecoveryKey \"{SanitizeArgument(recoveryKey)}\" ");
                sbArgs.Append($"-ApplicationId \"{SanitizeArgument(applicationId)}\" ");
                sbArgs.Append($"-CertificateThumbprint \"{certGateway.Thumbprint}\" ");
                sbArgs.Append($"-TenantId \"{SanitizeArgument(tenantId)}\" ");
                sbArgs.Append($"-GatewayPrincipalObjectIds \"{string.Join<Guid>(',', principalObjectIds.Distinct())}\" ");

                if (forceReconfigure)
                {
                    sbArgs.Append($"-ForceReconfigure{UtilPowershell.GetBooleanAsString(forceReconfigure)} ");
                }

                await UtilPowershell.RunScriptAsync(tempScriptPath, sbArgs.ToString(), AppendLine);

                UtilCertificate.RemoveFromCertStore();
            }
            finally
            {
                // Runs on every path, so the gateway certificate leaves the current user store
                // even when extraction, installation or the script throws.
                UtilCertificate.RemoveFromCertStore();
                UtilFile.DeleteFile(tempScriptPath);
            }
        }

        /// <summary>
        /// Removes the characters that would let a value break out of its quoted script argument.
        /// </summary>
        private static string SanitizeArgument(string value)
        {
            // A null value becomes empty; interior backslashes are kept and only trailing ones are
            // trimmed, so a\b\ becomes a\b.
            return (value ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\');
        }

        private void AppendLine(string line)
        {
            Console.WriteLine(line);
        }
    }
}
