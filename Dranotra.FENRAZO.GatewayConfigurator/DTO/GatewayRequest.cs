/*
 * Two gateway request payloads, each with a source-generated System.Text.Json context so it can be
 * serialized without reflection.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator.DTO;

[ExcludeFromCodeCoverage]
public record GatewayInitRequest(string PublicConfigKey);

/// <summary>
/// The parameters are camelCase, so the default JSON property names stay "dataGatewayId" and
/// "recoveryKey", unlike "PublicConfigKey" above.
/// </summary>
[ExcludeFromCodeCoverage]
public record GatewayConfirmRequest(Guid dataGatewayId, string recoveryKey);

[JsonSerializable(typeof(GatewayInitRequest))]
public partial class GatewayInitRequestContext : JsonSerializerContext;

[JsonSerializable(typeof(GatewayConfirmRequest))]
public partial class GatewayConfirmRequestContext : JsonSerializerContext;
