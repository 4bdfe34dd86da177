/*
 * Holds two fixed text labels, named for a device ID and a certificate.
 */
namespace Dranotra.FENRAZO.DranotraGatewayConfigurator;
static class Constants
{
    public const string DranotraDeviceId = "Dranotra Device Id";
    public const string CertName = "Dranotra Device Gateway Id";
}
