/*
 * Immutable-by-init status payload for one gateway: optional name, id and status text, connection
 * and enabled flags, version, and principal object ids.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dranotra.FENRAZO.Shared;

[ExcludeFromCodeCoverage]
public record GatewayStatusResponse
{
    public string? GatewayName { get; init; }
    public Guid? GatewayId { get; init; }
    public string? Status { get; init; }
    public bool IsConnected { get; init; }
    public bool IsEnabled { get; init; }
    /// <summary>
    /// Unlike the nullable members above, Version and the id list start empty rather than null when
    /// an initializer omits them.
    /// </summary>
    public string Version { get; init; } = string.Empty;
    public List<Guid> PrincipalObjectIds { get; init; } = new List<Guid>();
}
