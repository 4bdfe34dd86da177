/*
 * Creates or updates a SQL login, and grants or revokes read-only access to a single database for
 * it. It also derives a hex fingerprint from a machine and instance name. Each provisioning method
 * opens its own connection from an admin connection string and sends T-SQL that builds further
 * statements dynamically, with names wrapped in QUOTENAME and values passed as parameters.
 * CreateSqlLoginUser has to run before GrantReadOnlyToSingleDb, since the database user is created
 * FOR LOGIN with the same name. The grant and the removal each run in a transaction committed at
 * the end.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Dranotra.FENRAZO.AdminCenter.Infrastructure
{
    public static class SqlReadonlyProvisioner
    {
        /// <summary>
        /// Hashes the trimmed, upper-cased text "MACHINE\INSTANCE|" with SHA-256 and returns 64
        /// uppercase hex characters; a null instance gives "MACHINE\|". Case and surrounding spaces
        /// do not change the result. Unlike SqlPasswordGenerator, the name MSSQLSERVER is not
        /// folded to empty.
        /// </summary>
        public static string ComputeHex(string machineName, string instanceName)
        {
            if (machineName == null)
            {
                machineName = string.Empty;
            }
            string computerPart = machineName.Trim().ToUpperInvariant();
            string instancePart = (instanceName ?? string.Empty).Trim().ToUpperInvariant();
            string text = computerPart + "\\" + instancePart + "|";
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            using SHA256 sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(bytes);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Crea il LOGIN (SQL) a livello server se non esiste, poi aggiorna comunque la password
        /// </summary>
        public static void CreateSqlLoginUser(string adminConnectionStringToMaster, string loginName, string loginPassword, bool checkPolicy = false, bool checkExpiration = false)
        {
            // Validation runs before connecting, so blank input fails with ArgumentException
            // without contacting the server.
            if (string.IsNullOrWhiteSpace(loginName))
            {
                throw new ArgumentException("loginName richiesto");
            }
            if (string.IsNullOrWhiteSpace(loginPassword))
            {
                throw new ArgumentException("loginPassword richiesta (usata solo alla creazione)");
            }
            using (SqlConnection conn = new SqlConnection(adminConnectionStringToMaster))
            {
                conn.Open();
                // The login statements are assembled as text and run with EXEC. The password
                // becomes an N'...' literal with each single quote doubled, and the name is
                // bracketed with QUOTENAME. nvarchar(514) fits the worst case of a 256-character
                // password made only of quotes: 512 doubled characters plus the two enclosing
                // quotes. Policy is set ON and expiration OFF in both branches. The final ALTER
                // LOGIN ENABLE runs for new and existing logins alike.
                using (SqlCommand cmd = new SqlCommand("\r\nDECLARE @pwdLiteral nvarchar(514) = N'''' + REPLACE(@loginPassword, N'''', N'''''') + N'''';\r\nDECLARE @Sql nvarchar(max);\r\n\r\nIF EXISTS (SELECT 1 FROM sys.sql_logins WHERE name = @loginName)\r\nBEGIN\r\n    -- Login esiste: aggiorna password/policy\r\n    SET @Sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) +\r\n               N' WITH PASSWORD = ' + @pwdLiteral +\r\n               N', CHECK_POLICY = ON, CHECK_EXPIRATION = OFF;';\r\n    EXEC (@Sql);\r\nEND\r\nELSE\r\nBEGIN\r\n    -- Crea login\r\n    SET @Sql = N'CREATE LOGIN ' + QUOTENAME(@loginName) +\r\n               N' WITH PASSWORD = ' + @pwdLiteral +\r\n               N', CHECK_POLICY = ON, CHECK_EXPIRATION = OFF;';\r\n    EXEC (@Sql);\r\nEND\r\n\r\n-- Abilita in ogni caso\r\nSET @Sql = N'ALTER LOGIN ' + QUOTENAME(@loginName) + N' ENABLE;';\r\nEXEC (@Sql);\r\n", conn))
                {
                    cmd.Parameters.Add(new SqlParameter("@loginName", SqlDbType.NVarChar, 128)
                    {
                        Value = loginName?.Trim() ?? string.Empty
                    });
                    cmd.Parameters.Add(new SqlParameter("@loginPassword", SqlDbType.NVarChar, 256)
                    {
                        Value = loginPassword ?? string.Empty
                    });
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Concede SOLO db_datareader su UN database (USE [dbName];), crea USER se necessario
        /// </summary>
        public static void GrantReadOnlyToSingleDb(string adminConnectionStringToMaster, string loginName, string databaseName, string defaultSchema = "dbo")
        {
            using SqlConnection conn = new SqlConnection(adminConnectionStringToMaster);
            // Both commands below share one transaction. An exception skips Commit, and disposing
            // the uncommitted transaction rolls back the user creation and the role change.
            conn.Open();
            using SqlTransaction tx = conn.BeginTransaction();
            // USE inside sp_executesql switches database only for that dynamic batch, so the
            // connection stays in its original database and each command repeats the USE. The user
            // is created under the login's name. Creation and db_datareader membership are each
            // skipped when already present, so repeating the call makes no further change.
            using (SqlCommand cmd1 = new SqlCommand("\r\nDECLARE @db sysname = @dbName;\r\nDECLARE @sql nvarchar(max) = N'\r\nUSE ' + QUOTENAME(@db) + N';\r\n\r\nIF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @loginName)\r\nBEGIN\r\n    CREATE USER ' + QUOTENAME(@loginName) + N' FOR LOGIN ' + QUOTENAME(@loginName) + N';\r\nEND\r\n\r\nIF NOT EXISTS (\r\n    SELECT 1\r\n    FROM sys.database_role_members drm\r\n    JOIN sys.database_principals r ON r.principal_id = drm.role_principal_id AND r.name = N''db_datareader''\r\n    JOIN sys.database_principals u ON u.principal_id = drm.member_principal_id AND u.name = @loginName\r\n)\r\nBEGIN\r\n    ALTER ROLE db_datareader ADD MEMBER ' + QUOTENAME(@loginName) + N';\r\nEND\r\n';\r\nEXEC sp_executesql @sql, N'@loginName sysname', @loginName = @loginName;\r\n", conn, tx))
            {
                cmd1.Parameters.Add(new SqlParameter("@dbName", SqlDbType.NVarChar, 128)
                {
                    Value = databaseName
                });
                cmd1.Parameters.Add(new SqlParameter("@loginName", SqlDbType.NVarChar, 128)
                {
                    Value = loginName
                });
                cmd1.ExecuteNonQuery();
            }
            // A blank defaultSchema skips the ALTER USER step and leaves the user's default schema
            // as it was.
            if (!string.IsNullOrWhiteSpace(defaultSchema))
            {
                using SqlCommand cmd2 = new SqlCommand("\r\nDECLARE @db sysname = @dbName;\r\nDECLARE @sql nvarchar(max) = N'\r\nUSE ' + QUOTENAME(@db) + N';\r\nALTER USER ' + QUOTENAME(@loginName) + N' WITH DEFAULT_SCHEMA = ' + QUOTENAME(@schema) + N';';\r\nEXEC sp_executesql @sql,\r\n    N'@loginName sysname, @schema sysname',\r\n    @loginName = @loginName,\r\n    @schema = @schema;\r\n", conn, tx);
                cmd2.Parameters.Add(new SqlParameter("@dbName", SqlDbType.NVarChar, 128)
                {
                    Value = databaseName
                });
                cmd2.Parameters.Add(new SqlParameter("@loginName", SqlDbType.NVarChar, 128)
                {
                    Value = loginName
                });
                cmd2.Parameters.Add(new SqlParameter("@schema", SqlDbType.NVarChar, 128)
                {
                    Value = defaultSchema
                });
                cmd2.ExecuteNonQuery();
            }
            // Commit makes the user, its role membership and its default schema take effect
            // together.
            tx.Commit();
        }

        /// <summary>
        /// Rimuove l'accesso di lettura a UN solo database (USE [dbName]):
        /// - Rimuove da db_datareader (se presente)
        /// - Trasferisce a dbo l'ownership degli schemi posseduti dall'utente
        /// - DROP USER
        /// Non modifica/cancella mai il LOGIN a livello server.
        /// </summary>
        public static void RemoveReadOnlyFromSingleDb(string adminConnectionStringToMaster, string loginName, string databaseName)
        {
            using SqlConnection conn = new SqlConnection(adminConnectionStringToMaster);
            // The batch does nothing when the database has no user with the login's name. Owned
            // schemas are handed to dbo before DROP USER because a user that owns schemas cannot
            // be dropped. The USE is scoped to the dynamic batch as in the grant.
            conn.Open();
            using SqlTransaction tx = conn.BeginTransaction();
            using SqlCommand cmd = new SqlCommand("\r\nDECLARE @db sysname = @dbName;\r\n\r\nDECLARE @sql nvarchar(max) = N'\r\nUSE ' + QUOTENAME(@db) + N';\r\n\r\nIF EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @UserName)\r\nBEGIN\r\n    -- 1) Rimuovi dal ruolo db_datareader se già membro\r\n    IF EXISTS (\r\n        SELECT 1\r\n        FROM sys.database_role_members drm\r\n        JOIN sys.database_principals r ON r.principal_id = drm.role_principal_id AND r.name = N''db_datareader''\r\n        JOIN sys.database_principals u ON u.principal_id = drm.member_principal_id AND u.name = @UserName\r\n    )\r\n    BEGIN\r\n        DECLARE @cmdDropRole nvarchar(4000) =\r\n            N''ALTER ROLE db_datareader DROP MEMBER '' + QUOTENAME(@UserName);\r\n        EXEC(@cmdDropRole);\r\n    END\r\n\r\n    -- 2) Trasferisci ownership degli schemi posseduti dall''utente a dbo\r\n    DECLARE @schema sysname;\r\n    DECLARE c CURSOR LOCAL FAST_FORWARD FOR\r\n        SELECT s.name\r\n        FROM sys.schemas s\r\n        JOIN sys.database_principals p ON s.principal_id = p.principal_id\r\n        WHERE p.name = @UserName;\r\n\r\n    OPEN c;\r\n    FETCH NEXT FROM c INTO @schema;\r\n    WHILE @@FETCH_STATUS = 0\r\n    BEGIN\r\n        DECLARE @cmdSchema nvarchar(4000) =\r\n            N''ALTER AUTHORIZATION ON SCHEMA::'' + QUOTENAME(@schema) + N'' TO dbo;'';\r\n        EXEC(@cmdSchema);\r\n\r\n        FETCH NEXT FROM c INTO @schema;\r\n    END\r\n    CLOSE c; DEALLOCATE c;\r\n\r\n    -- 3) DROP USER\r\n    DECLARE @cmdDropUser nvarchar(4000) =\r\n        N''DROP USER '' + QUOTENAME(@UserName);\r\n    EXEC(@cmdDropUser);\r\nEND\r\n';\r\n\r\nEXEC sp_executesql @sql, N'@UserName sysname', @UserName = @loginName;\r\n", conn, tx);
            cmd.Parameters.Add(new SqlParameter("@dbName", SqlDbType.NVarChar, 128)
            {
                Value = databaseName
            });
            // This value is passed into the dynamic batch under the name @UserName.
            cmd.Parameters.Add(new SqlParameter("@loginName", SqlDbType.NVarChar, 128)
            {
                Value = loginName
            });
            cmd.ExecuteNonQuery();
            // The removal commits as one unit; if any step throws, the transaction is rolled back
            // on dispose and the user keeps its membership.
            tx.Commit();
        }
    }
}
