namespace Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.Databases;

/// <summary>
/// The operation id names the provisioning job that StreamJobProgressAsync follows.
/// </summary>
internal class RegisterDatabaseResponse
{
    public string? OperationId { get; set; }
}

/// <summary>
/// Carries an operation id only when the service starts a job for the deactivation.
/// </summary>
internal class UnregisterDatabaseResponse
{
    public string? OperationId { get; set; }
}

/// <summary>
/// A database registered for the licence; ProvisioningStatus 1 or 3 means a job is in progress.
/// </summary>
internal class DatabaseDetailResponse
{
    public string? DatabaseName { get; set; }
    public bool IsActive { get; set; }
    public int? ProvisioningStatus { get; set; }
    public int DeviceId { get; set; }
    public int DatabaseId { get; set; }
}

internal class TestConnectionResponse
{
    public bool IsSuccess { get; set; }
    public string? Message { get; set; }
}
