/*
 * Finds the local SQL Server instance from where the executable sits on disk, builds
 * Windows-authenticated connection strings to it, and reads installation data from it: the names
 * of the ADB databases, the license fields with the server identity, and the company details of
 * one database. GetSqlInstance feeds GetConnectionString, which every query method uses. So all
 * queries need the executable to sit one folder below a folder whose name starts with the BLS
 * folder constant. GetEnvironmentInfo throws on any failure, while GetCompanyInfo stores the error
 * text in the object it returns. DranotraCompanyInfo then turns that error text, or missing
 * fields, into a validation message.
 */
namespace Dranotra.FENRAZO.AdminCenter.Infrastructure;

using Dranotra.FENRAZO.AdminCenter.Common;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

internal class DranotraEnvironment
{
    /// <summary>
    /// Returns an empty string when there is no entry assembly or it has no description attribute.
    /// </summary>
    public static string GetAppDescription() =>
        Assembly.GetEntryAssembly()
                     ?.GetCustomAttribute<AssemblyDescriptionAttribute>()
                     ?.Description ?? string.Empty;


    public static string GetAppExeFileName() =>
        Path.GetFileNameWithoutExtension(Environment.ProcessPath);

    /// <summary>
    /// Only the executable's own folder and its parent are used. For example, an executable in
    /// ...\DranotraEvolutionBLS\Bin gives the parent name DranotraEvolutionBLS and therefore the
    /// default instance ".".
    /// </summary>
    public static string GetSqlInstance()
    {
        DirectoryInfo execPath = new DirectoryInfo(Path.GetDirectoryName(Environment.ProcessPath)!);
        if (execPath.Parent == null)
            throw new InvalidOperationException("Impossibile determinare percorso cartella BLS");

        if (!execPath.Parent.Name.StartsWith(Constants.FolderNameBLS))
            throw new InvalidOperationException("Impossibile determinare istanza SQL: percorso eseguibile inaspettato.");

        // The instance name is whatever follows "DranotraEvolutionBLS" in the parent folder name,
        // minus any leading '$'; "DranotraEvolutionBLS$SQLEXPR" gives ".\SQLEXPR".
        string sqlServer = execPath.Parent.Name.Substring(Constants.FolderNameBLS.Length).TrimStart('$');

        // An empty suffix yields ".", meaning the default local instance.
        sqlServer = !string.IsNullOrWhiteSpace(sqlServer) ? @".\" + sqlServer : ".";
        return sqlServer;
    }

    /// <summary>
    /// The instance is worked out again on each call, so every query method throws here when the
    /// executable path is unexpected. Integrated Security logs in as the current Windows account.
    /// TrustServerCertificate accepts the server certificate without validating its chain.
    /// </summary>
    public static string GetConnectionString(string database = "master")
    {
        return $"Data Source={GetSqlInstance()};Initial Catalog={database};" +
        $"Integrated Security=SSPI;App={GetAppExeFileName()};TrustServerCertificate=True";
    }

    /// <summary>
    /// Queries master and returns a fully built list, which is empty when no names match. Any
    /// connection or query error is rethrown as InvalidOperationException, with the original as the
    /// inner exception.
    /// </summary>
    public IEnumerable<string> ListDranotraDBName()
    {
        string sqlTxt = "Select name FROM sys.databases where name like 'ADB%' and name <> 'ADB_System'";
        List<string> dbDranotraName = new List<string>();
        try
        {
            using (SqlConnection sqlConn = new SqlConnection(GetConnectionString()))
            {
                sqlConn.Open();
                SqlDataReader reader = new SqlCommand(sqlTxt, sqlConn).ExecuteReader();

                while (reader.Read())
                {
                    dbDranotraName.Add(reader.GetString(0));
                }
                sqlConn.Close();
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Impossibile recuperare i nomi dei database di Dranotra Evolution per l'istanza SQL corrente.", ex);
        }
        return dbDranotraName;
    }

    /// <summary>
    /// Runs both SELECTs as one batch against master and reads the result sets in order: the
    /// license name/value rows first, then the single msdb row.
    /// </summary>
    public DranotraEnvironmentInfo GetEnvironmentInfo()
    {
        DranotraEnvironmentInfo info = new DranotraEnvironmentInfo();
        try
        {
            string sqlTxt = @"    -- First result set: license fields
    Select  Name, Value 
    From adb_System.aad.License; 
    -- Second result set: instance name and service broker guid
    Select SERVERPROPERTY('ServerName') as ServerName, Service_Broker_Guid 
    From sys.databases where name = 'msdb'";

            using SqlConnection sqlConn = new SqlConnection(GetConnectionString());
            sqlConn.Open();
            using SqlCommand sqlCommand = new SqlCommand(sqlTxt, sqlConn);
            using var reader = sqlCommand.ExecuteReader();
            var results = new Dictionary<string, object>();
            while (reader.Read())
            {
                // Add throws on a duplicate license name, and the outer catch wraps that error
                // like any other.
                results.Add(reader.GetString(0), reader.GetValue(1));
            }
            // Second result set contains server name and broker GUID from msdb
            if (!reader.NextResult())
                throw new InvalidOperationException("Impossibile recuperare le informazioni relative all'istanza SQL.");
            if (!reader.Read())
                throw new InvalidOperationException("Impossibile recuperare le informazioni relative all'istanza SQL.");
            info.SqlServerName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            info.SqlServerBrokerGuid = reader.GetGuid(1);

            // Both license fields must be present. Their absence is reported as a License Manager
            // problem rather than a missing key.
            if (!results.ContainsKey("LicF_ChkMode") || !results.ContainsKey("LicF_Id"))
                throw new InvalidOperationException("Impossibile recuperare i campi della licenza. Verifica che il License Manager sia correttamente avviato.");

            var chkModeValue = results["LicF_ChkMode"];
            var idValue = results["LicF_Id"];
            int chkMode;
            // Only a boxed int is accepted, so a value read as any other type, such as short or
            // long, is rejected.
            if (chkModeValue is int chkModeInt)
            {
                chkMode = chkModeInt;
            }
            else
            {
                throw new InvalidOperationException("Tipo di valore per modulo licenza non valido.");
            }

            int id;
            if (idValue is int idInt)
            {
                id = idInt;
            }
            else
            {
                throw new InvalidOperationException("Tipo di valore per modulo licenza non valido.");
            }
            // Removing the two fields used for the license number leaves Modules holding only the
            // other license fields.
            results.Remove("LicF_ChkMode");
            results.Remove("LicF_Id");
            // The format pads but never truncates. Mode 2 with id 42 gives "W00042", any other
            // mode gives "Z00042", and id 123456 gives "W123456".
            if (chkMode == 2)
            {
                info.LicenseNumber = "W" + id.ToString("00000");
            }
            else
            {
                info.LicenseNumber = "Z" + id.ToString("00000");
            }

            info.ComputerName = ComputerNameHelper.FullComputerName();
            info.Modules = results;

            return info;
        }
        catch (Exception ex)
        {
            // Every failure, including the specific exceptions thrown above, leaves this method
            // under one general message, with the specific error kept as the inner exception.
            throw new InvalidOperationException("Impossibile recuperare informazioni relative all'installazione di Dranotra Evolution", ex);
        }
    }

    /// <summary>
    /// Connects straight to the given database and reads only the first row of Ditta. Unlike
    /// GetEnvironmentInfo it never throws: failures come back through ErrorMessage.
    /// </summary>
    public DranotraCompanyInfo GetCompanyInfo(string dbName)
    {
        DranotraCompanyInfo info = new DranotraCompanyInfo();
        try
        {
            // The VAT code falls back to CodiceFiscale when PartitaIva is NULL.
            string sqlTxt = @"    -- First result set: company info
    Select CompanyName = D.RagioneSociale, 
        CompanyVatCode = Isnull(D.PartitaIva, D.CodiceFiscale),
        DbName = (Select DB_Name())
    from Ditta D;
    -- Second result set: database creation date
    Select create_date AS CreationDate
    from sys.databases
    where name = DB_Name();";

            using (SqlConnection sqlConn = new SqlConnection(GetConnectionString(dbName)))
            {
                sqlConn.Open();
                using SqlCommand sqlCommand = new SqlCommand(sqlTxt, sqlConn);
                using var reader = sqlCommand.ExecuteReader();
                // First result set: company info
                if (!reader.Read()) 
                    throw new InvalidOperationException("Non sono presenti le informazioni della ditta");
                info.CompanyName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                info.CompanyVatCode = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                // DB_Name() should always be present, but the argument is used as a fallback.
                info.DbName = reader.IsDBNull(2) ? dbName : reader.GetString(2);

                // Second result set: database creation date
                if (!reader.NextResult())
                    throw new InvalidOperationException("Non sono presenti le informazioni relative al database");
                if (!reader.Read())
                    throw new InvalidOperationException("Non sono presenti le informazioni relative alla creazione del database");
                // ToUniversalTime treats a DateTime with unspecified kind, which SqlDataReader
                // returns, as local time and shifts it to UTC.
                info.DbCreationDate = reader.IsDBNull(0) ? null : reader.GetDateTime(0).ToUniversalTime();

                sqlConn.Close();
            }

            return info;
        }
        catch (Exception ex)
        {
            // Fields that were read before the failure stay set on the returned object.
            info.ErrorMessage = ex.Message;
            return info;
        }
    }
}

/// <summary>
/// Result of GetEnvironmentInfo. Modules holds every license field except the two used to build
/// LicenseNumber.
/// </summary>
internal class DranotraEnvironmentInfo
{
    public string LicenseNumber { get; set; } = string.Empty;
    public string ComputerName { get; set; } = string.Empty;
    public string SqlServerName { get; set; } = string.Empty;
    public Guid SqlServerBrokerGuid { get; set; }
    public Dictionary<string, object> Modules { get; set; }= new Dictionary<string, object>();

    /// <summary>
    /// Returns 0 when the field is missing or not stored as an int.
    /// </summary>
    public int LicenseMaxCompanies =>
        this.Modules.TryGetValue("LicF_PBI_Companies", out var v) && v is int value ? value : 0;

    public int LicenseMaxUsers =>
        this.Modules.TryGetValue("LicF_PBI_Users", out var v) && v is int value ? value : 0;
}

internal class DranotraCompanyInfo
{
    public string DbName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string CompanyVatCode { get; set; } = string.Empty;
    public DateTime? DbCreationDate { get; set; } = null;
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// True only when there is no error and both company name and VAT code are non-empty.
    /// </summary>
    public bool IsValid => string.IsNullOrEmpty(GetValidationMessage());

    /// <summary>
    /// The checks run in order, so only the first problem found is reported, and an error message
    /// hides any missing fields.
    /// </summary>
    public string GetValidationMessage()
    {
        if (!string.IsNullOrEmpty(ErrorMessage))
            return "Errore --> " + ErrorMessage;
        if (string.IsNullOrEmpty(CompanyName))
            return "Ragione Sociale NON presente";
        if (string.IsNullOrEmpty(CompanyVatCode))
            return "Partita IVA e/o Codice Fiscale NON presenti";
        return string.Empty;
    }
    /// <summary>
    /// Builds a name from the broker GUID in its default hyphenated form and the database name,
    /// e.g. dranotra_pbi_&lt;guid&gt;_ADB_Demo for database ADB_Demo.
    /// </summary>
    public string GetExtendedProperty(Guid sqlServerBrokerGuid)
    {
        return $"dranotra_pbi_{sqlServerBrokerGuid}_{DbName}";
    }
}
