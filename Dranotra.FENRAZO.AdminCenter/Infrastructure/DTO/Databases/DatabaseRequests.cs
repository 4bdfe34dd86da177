/*
 * Request bodies for the database endpoints. Registration names the SQL Server instance, its GUID
 * and the database, plus the company's name and VAT code. Unregistration and the connection test
 * carry only the three identifying fields.
 */
namespace Dranotra.FENRAZO.AdminCenter.Infrastructure.DTO.Databases;

/// <summary>
/// Body of the database registration; serialised with default options, so the names go out as
/// written here.
/// </summary>
internal class RegisterDatabaseRequest
{
    public string SqlServerName { get; set; } = string.Empty;
    public string SqlServerGuid { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so it stays null unless a creation date is set.
    /// </summary>
    public DateTime? DatabaseCreationDate { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string CompanyVatCode { get; set; } = string.Empty;
}

internal class UnregisterDatabaseRequest
{
    public string SqlServerName { get; set; } = string.Empty;
    public string SqlServerGuid { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
}

internal class TestConnectionRequest
{
    public string SqlServerName { get; set; } = string.Empty;
    public string SqlServerGuid { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
}
