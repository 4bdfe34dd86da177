using Dranotra.FENRAZO.Shared;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator.DTO;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(GatewayStatusResponse))]
public partial class GatewayStatusResponseContext : JsonSerializerContext
{
}
