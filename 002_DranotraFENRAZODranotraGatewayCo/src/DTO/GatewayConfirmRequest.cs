using System.Diagnostics.CodeAnalysis;

namespace Dranotra.FENRAZO.DranotraGatewayConfigurator.DTO;

/// <summary>
/// Represents a request to confirm a data gateway with the specified identifiers.
/// </summary>
/// <param name="dataGatewayId">The unique identifier of the data gateway to confirm.</param>
/// <param name="recoveryKey">The recovery key associated with the data gateway.</param>
[ExcludeFromCodeCoverage]
public record GatewayConfirmRequest(Guid dataGatewayId, string recoveryKey);
