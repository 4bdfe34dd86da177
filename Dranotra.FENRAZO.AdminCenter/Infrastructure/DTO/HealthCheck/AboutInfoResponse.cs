namespace Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.HealthCheck;

/// <summary>
/// Answer of AboutInfo: the address of the user manual for this Admin Center version.
/// </summary>
internal class AboutInfoResponse
{
    public string? Url { get; set; }
}
