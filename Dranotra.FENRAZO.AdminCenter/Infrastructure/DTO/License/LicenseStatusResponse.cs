namespace Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.License;

/// <summary>
/// Answer of StatusLicense: whether the licence is activated, and its devices.
/// </summary>
internal class LicenseStatusResponse
{
    public bool Activated { get; set; }
    public List<LicenseDeviceResponse>? Devices { get; set; }
}

internal class LicenseDeviceResponse
{
    public int NumActiveDatabases { get; set; }
}
