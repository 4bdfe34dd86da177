namespace Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.License;

/// <summary>
/// Answer of RegisterLicense; a success status is all that its callers need.
/// </summary>
internal class RegisterLicenseResponse
{
}
