/*
 * Command-line entry point. It reads every setting from environment variables, checks that the
 * required ones are present and passes them to GatewayConfigurator.Configure. The exit code is 0
 * only when Configure returns true; missing settings, a false result or any exception that escapes
 * all give 1.
 */
using Dranotra.FENRAZO.DranotraGatewayConfigurator.DTO;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator
{
    public class Program
    {
        /// <summary>
        /// Esegue le operazioni di configurazione in modalità CLI
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            try
            {
                var gatewayName = Environment.GetEnvironmentVariable("GATEWAY_NAME");
                var licenseNumber = Environment.GetEnvironmentVariable("LICENSE_NUMBER");
                // Falls back to the local machine name when the variable is unset, so the check
                // below can fail for it only when the variable holds blank text.
                var machineName = Environment.GetEnvironmentVariable("MACHINE_NAME") ?? Environment.MachineName;
                var forceReconfigureStr = Environment.GetEnvironmentVariable("FORCE_RECONFIGURE");
                var apiUrl = Environment.GetEnvironmentVariable("API_URL");

                var forceReconfigure = false;

                // Only "1", or "true" in any letter case, turns the flag on; any other value, such
                // as "yes" or "0", leaves it false without an error.
                if (!string.IsNullOrWhiteSpace(forceReconfigureStr))
                {
                    forceReconfigure = forceReconfigureStr == "1" ||
                                     forceReconfigureStr.Equals("true", StringComparison.OrdinalIgnoreCase);
                }

                if (string.IsNullOrWhiteSpace(gatewayName) ||
                    string.IsNullOrWhiteSpace(licenseNumber) ||
                    string.IsNullOrWhiteSpace(machineName) ||
                    string.IsNullOrWhiteSpace(apiUrl))
                {
                    Console.WriteLine("Error: One or more required environment variables are missing.");
                    // FORCE_RECONFIGURE is listed here although the check above does not require
                    // it.
                    Console.WriteLine("Required: GATEWAY_NAME, LICENSE_NUMBER, MACHINE_NAME, FORCE_RECONFIGURE, API_URL");

                    return 1;
                }

                GatewayConfigurator configurator = new();

                bool result = await configurator.Configure(licenseNumber, gatewayName, machineName, forceReconfigure, apiUrl);

                return result ? 0 : 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);

                return 1;
            }
        }
    }
}
