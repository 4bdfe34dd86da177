/*
 * Reads, writes and drops SQL Server extended properties on a user table, or on one of its
 * columns, found by schema and table name plus an optional column name. Each public method builds
 * a parameterized statement, runs it on the single connection returned by GetOpenConnectionAsync,
 * and disposes the command afterwards. The connection is kept across calls until Dispose. It is
 * either created lazily from the stored connection string and owned by this instance, or supplied
 * through UseConnection and left to the caller. SetAsync calls ExistsAsync first to choose between
 * adding and updating.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Threading.Tasks;

namespace Dranotra.FENRAZO.AdminCenter.Infrastructure
{
    internal class ExtendedPropertyHelper : IDisposable
    {
        private string connectionString;
        /// <summary>
        /// Shared by every operation; null until the first call opens one or UseConnection supplies
        /// one.
        /// </summary>
        private SqlConnection connection;
        /// <summary>
        /// True only for a connection this instance created; UseConnection and Dispose release the
        /// current connection only when this is set.
        /// </summary>
        private bool ownsConnection;

        public ExtendedPropertyHelper(string connString)
        {
            connectionString = connString;
        }

        /// <summary>
        /// Creates and opens the owned connection on first use. On later calls it reopens the
        /// current connection if it is not open, for example a supplied connection the caller
        /// closed, so every command finds an open connection.
        /// </summary>
        private async Task<SqlConnection> GetOpenConnectionAsync()
        {
            if (connection == null)
            {
                connection = new SqlConnection(connectionString);
                // Owned before opening, so a failed first open still leaves it for Dispose.
                ownsConnection = true;
                await connection.OpenAsync();
            }
            else if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }
            return connection;
        }

        /// <summary>
        /// A previously owned connection is disposed before the caller's one is adopted, and
        /// Dispose will then leave the adopted one alone. Passing null makes the next operation
        /// create and own a new connection again.
        /// </summary>
        public void UseConnection(SqlConnection connection)
        {
            if (this.connection != null && ownsConnection)
            {
                this.connection.Dispose();
            }
            this.connection = connection;
            ownsConnection = false;
        }

        public async Task<bool> ExistsAsync(string schemaName, string tableName, string propertyName, string columnName = null)
        {
            // A null columnName selects the table-level query (minor_id = 0, the table itself).
            // Otherwise sys.columns is joined on minor_id = column_id to target that column.
            string sql = (columnName == null) ? @"
            SELECT 1
            FROM sys.extended_properties ep
            INNER JOIN sys.tables t ON ep.major_id = t.object_id
            INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
            WHERE s.name = @schema
              AND t.name = @table
              AND ep.minor_id = 0
              AND ep.name = @property
        " : @"
            SELECT 1
            FROM sys.extended_properties ep
            INNER JOIN sys.tables t ON ep.major_id = t.object_id
            INNER JOIN sys.columns c ON ep.major_id = c.object_id AND ep.minor_id = c.column_id
            INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
            WHERE s.name = @schema
              AND t.name = @table
              AND c.name = @column
              AND ep.name = @property
        ";
            SqlConnection c = await GetOpenConnectionAsync();
            SqlCommand cmd = new SqlCommand(sql, c);
            try
            {
                cmd.Parameters.AddWithValue("@schema", schemaName);
                cmd.Parameters.AddWithValue("@table", tableName);
                cmd.Parameters.AddWithValue("@property", propertyName);
                if (columnName != null)
                {
                    cmd.Parameters.AddWithValue("@column", columnName);
                }
                // ExecuteScalarAsync yields null when no row matches, so any returned row counts
                // as existing, whatever its value.
                object exists = await cmd.ExecuteScalarAsync();
                return exists != null;
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Returns the property value as text, or null when no matching property exists. It uses
        /// the same table-level or column-level selection as ExistsAsync.
        /// </summary>
        public async Task<string> ReadAsync(string schemaName, string tableName, string propertyName, string columnName = null)
        {
            string sql = (columnName == null) ? @"
            SELECT ep.value
            FROM sys.extended_properties ep
            INNER JOIN sys.tables t ON ep.major_id = t.object_id
            INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
            WHERE s.name = @schema
              AND t.name = @table
              AND ep.minor_id = 0
              AND ep.name = @property
        " : @"
            SELECT ep.value
            FROM sys.extended_properties ep
            INNER JOIN sys.tables t ON ep.major_id = t.object_id
            INNER JOIN sys.columns c ON ep.major_id = c.object_id AND ep.minor_id = c.column_id
            INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
            WHERE s.name = @schema
              AND t.name = @table
              AND c.name = @column
              AND ep.name = @property
        ";
            SqlConnection c = await GetOpenConnectionAsync();
            SqlCommand cmd = new SqlCommand(sql, c);
            try
            {
                cmd.Parameters.AddWithValue("@schema", schemaName);
                cmd.Parameters.AddWithValue("@table", tableName);
                cmd.Parameters.AddWithValue("@property", propertyName);
                if (columnName != null)
                {
                    cmd.Parameters.AddWithValue("@column", columnName);
                }
                object val = await cmd.ExecuteScalarAsync();
                // The value arrives as its CLR type and is converted with ToString. A stored NULL
                // arrives as DBNull, whose ToString gives an empty string rather than null.
                return val?.ToString();
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }

        public async Task SetAsync(string schemaName, string tableName, string propertyName, string propertyValue, string columnName = null)
        {
            // Checked first because sp_addextendedproperty fails on a name that already exists and
            // sp_updateextendedproperty fails on a missing one.
            bool exists = await ExistsAsync(schemaName, tableName, propertyName, columnName);
            // procName is always one of two fixed procedure names, so interpolating it adds no
            // caller text to the SQL; all caller values go through parameters.
            string procName = (!exists) ? "sp_addextendedproperty" : "sp_updateextendedproperty";
            // Without the level2 pair the property targets the table itself; adding the COLUMN
            // pair targets that column, matching the two shapes used by ExistsAsync.
            string sql = (columnName == null) ? $@"
            EXEC {procName} 
                @name = @property,
                @value = @value,
                @level0type = 'SCHEMA', @level0name = @schema,
                @level1type = 'TABLE',  @level1name = @table;
        " : $@"
            EXEC {procName} 
                @name = @property,
                @value = @value,
                @level0type = 'SCHEMA', @level0name = @schema,
                @level1type = 'TABLE',  @level1name = @table,
                @level2type = 'COLUMN', @level2name = @column;
        ";
            SqlConnection c = await GetOpenConnectionAsync();
            SqlCommand cmd = new SqlCommand(sql, c);
            try
            {
                cmd.Parameters.AddWithValue("@property", propertyName);
                cmd.Parameters.AddWithValue("@value", propertyValue);
                cmd.Parameters.AddWithValue("@schema", schemaName);
                cmd.Parameters.AddWithValue("@table", tableName);
                if (columnName != null)
                {
                    cmd.Parameters.AddWithValue("@column", columnName);
                }
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// sp_dropextendedproperty raises an error when the property does not exist, which surfaces
        /// as a SqlException from ExecuteNonQueryAsync; callers can test with ExistsAsync first.
        /// </summary>
        public async Task DeleteAsync(string schemaName, string tableName, string propertyName, string columnName = null)
        {
            string sql = (columnName == null) ? @"
            EXEC sp_dropextendedproperty 
                @name = @property,
                @level0type = 'SCHEMA', @level0name = @schema,
                @level1type = 'TABLE',  @level1name = @table;
        " : @"
            EXEC sp_dropextendedproperty 
                @name = @property,
                @level0type = 'SCHEMA', @level0name = @schema,
                @level1type = 'TABLE',  @level1name = @table,
                @level2type = 'COLUMN', @level2name = @column;
        ";
            SqlConnection c = await GetOpenConnectionAsync();
            SqlCommand cmd = new SqlCommand(sql, c);
            try
            {
                cmd.Parameters.AddWithValue("@property", propertyName);
                cmd.Parameters.AddWithValue("@schema", schemaName);
                cmd.Parameters.AddWithValue("@table", tableName);
                if (columnName != null)
                {
                    cmd.Parameters.AddWithValue("@column", columnName);
                }
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                if (cmd != null)
                {
                    await cmd.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Closes and releases only an owned connection and then clears the field, so a later
        /// operation would open a new one. A connection supplied through UseConnection stays with
        /// its caller.
        /// </summary>
        public void Dispose()
        {
            if (connection != null && ownsConnection)
            {
                connection.Close();
                connection.Dispose();
                connection = null;
            }
        }
    }
}
