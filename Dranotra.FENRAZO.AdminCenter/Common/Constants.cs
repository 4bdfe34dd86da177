/*
 * Fixed names shared across the admin center: the BLS folder name, the application title, the
 * gateway service name, the configurator's executable and resource names, the schema and table
 * used for extended properties, and the portal address.
 */
namespace Dranotra.FENRAZO.AdminCenter.Common;

internal static class Constants
{
    public const string FolderNameBLS = "DranotraEvolutionBLS";
    public const string ApplicationName = "Dranotra Evolution BI Admin Center";

    /// <summary>
    /// Windows service name of the On-Premises Data Gateway.
    /// </summary>
    public const string DataGatewayServiceName = "PBIEgwService";
    public const string DataGatewayConfiguratorExeName = "Dranotra.FENRAZO.GatewayConfigurator.exe";
    public const string DataGatewayConfiguratorResourceName = "Dranotra.FENRAZO.GatewayConfigurator.exe";

    public const string ExtPropertyDbSchema = "dbo";
    public const string ExtPropertyDbTable = "Ditta";

    public const string FENRAZO_URL = "https://fenrazo-portal.example/";
}
