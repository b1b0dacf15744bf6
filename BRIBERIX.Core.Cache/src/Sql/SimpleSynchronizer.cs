/*
 * Copies whole tables between a SQL Server database and a SQLite database in either direction,
 * replacing the target table's rows with the source's rows. The public methods loop over the given
 * table names and hand each table to a private per-table sync. That sync reads every row into a
 * DataTable, then deletes and reinserts the target's rows inside one transaction. Initialization
 * first builds SQLite tables from the server's INFORMATION_SCHEMA column list, then runs the
 * server-to-local sync. Each private database method opens its own connection from one of the two
 * stored connection strings, and the public methods report failures through SimpleSyncResult
 * instead of throwing.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Cache.Sql;

    /// <summary>
    /// Holds no connection or open state between calls, only the two connection strings and an
    /// optional logger, so each sync or initialize call starts and finishes its own connections.
    /// </summary>
    public class SimpleSynchronizer
    {
        private readonly ILogger? _logger;
        private readonly string _sqlServerConnectionString;
        private readonly string _sqliteConnectionString;
        
        /// <summary>
        /// Both connection strings are required up front and are only checked for null here; a bad
        /// string surfaces later as a failed result when a connection is opened.
        /// </summary>
        public SimpleSynchronizer(
            string sqlServerConnectionString,
            string sqliteConnectionString,
            ILogger? logger = null)
        {
            _sqlServerConnectionString = sqlServerConnectionString ?? throw new ArgumentNullException(nameof(sqlServerConnectionString));
            _sqliteConnectionString = sqliteConnectionString ?? throw new ArgumentNullException(nameof(sqliteConnectionString));
            _logger = logger;
        }
        
        /// <summary>
        /// A failing table does not stop the loop or clear IsSuccess, because
        /// SyncTableFromServerToLocalAsync catches its own exceptions and records them in that
        /// table's entry. IsSuccess is false here only for errors outside the per-table work, such
        /// as a null tableNames array failing at the Length log call. If a name repeats, its
        /// dictionary entry is overwritten but both runs add to TotalRecordsSynced.
        /// </summary>
        public async Task<SimpleSyncResult> SyncFromServerToLocalAsync(string[] tableNames)
        {
            var result = new SimpleSyncResult { StartTime = DateTime.UtcNow };
            
            try
            {
                _logger?.LogInformation($"Starting sync from SQL Server to SQLite for {tableNames.Length} tables");
                
                foreach (var tableName in tableNames)
                {
                    var tableResult = await SyncTableFromServerToLocalAsync(tableName);
                    result.TableResults[tableName] = tableResult;
                    result.TotalRecordsSynced += tableResult.RecordsProcessed;
                }
                
                result.IsSuccess = true;
                result.EndTime = DateTime.UtcNow;
                _logger?.LogInformation($"Sync completed successfully. Total records synced: {result.TotalRecordsSynced}");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.EndTime = DateTime.UtcNow;
                _logger?.LogError(ex, "Synchronization failed");
            }
            
            return result;
        }
        
        /// <summary>
        /// Mirrors SyncFromServerToLocalAsync with SQLite as the source and SQL Server as the
        /// target, so the same rules apply: per-table errors land in TableResults and leave the
        /// overall result successful.
        /// </summary>
        public async Task<SimpleSyncResult> SyncFromLocalToServerAsync(string[] tableNames)
        {
            var result = new SimpleSyncResult { StartTime = DateTime.UtcNow };
            
            try
            {
                _logger?.LogInformation($"Starting sync from SQLite to SQL Server for {tableNames.Length} tables");
                
                foreach (var tableName in tableNames)
                {
                    var tableResult = await SyncTableFromLocalToServerAsync(tableName);
                    result.TableResults[tableName] = tableResult;
                    result.TotalRecordsSynced += tableResult.RecordsProcessed;
                }
                
                result.IsSuccess = true;
                result.EndTime = DateTime.UtcNow;
                _logger?.LogInformation($"Upload sync completed successfully. Total records uploaded: {result.TotalRecordsSynced}");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.EndTime = DateTime.UtcNow;
                _logger?.LogError(ex, "Upload synchronization failed");
            }
            
            return result;
        }
        
        /// <summary>
        /// StartTime is taken before schema creation, so Duration covers both table creation and
        /// the data copy.
        /// </summary>
        public async Task<SimpleSyncResult> InitializeSQLiteFromServerAsync(string[] tableNames)
        {
            var result = new SimpleSyncResult { StartTime = DateTime.UtcNow };
            
            try
            {
                _logger?.LogInformation("Initializing SQLite database from SQL Server");
                
                // First, create SQLite tables based on SQL Server schema
                foreach (var tableName in tableNames)
                {
                    // Runs for every table before any data moves. A schema failure is logged and
                    // rethrown, which stops the loop and lands in the catch below; tables already
                    // created stay in SQLite.
                    await CreateTableInSQLiteFromServerSchemaAsync(tableName);
                }
                
                // Then sync data
                var syncResult = await SyncFromServerToLocalAsync(tableNames);
                
                // The inner sync never throws, so its outcome has to be copied field by field;
                // TableResults is taken over as the same dictionary instance, not merged.
                result.IsSuccess = syncResult.IsSuccess;
                result.ErrorMessage = syncResult.ErrorMessage;
                result.TotalRecordsSynced = syncResult.TotalRecordsSynced;
                result.TableResults = syncResult.TableResults;
                result.EndTime = DateTime.UtcNow;
                
                if (result.IsSuccess)
                {
                    _logger?.LogInformation($"SQLite database initialized successfully with {result.TotalRecordsSynced} records");
                }
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.EndTime = DateTime.UtcNow;
                _logger?.LogError(ex, "SQLite initialization failed");
            }
            
            return result;
        }
        
        #region private methods

        /// <summary>
        /// A table with no server rows returns early without touching SQLite, so the local table
        /// keeps its old rows in that case. Otherwise RecordsProcessed is the count of rows
        /// inserted after the local table was emptied.
        /// </summary>
        private async Task<TableSyncResult> SyncTableFromServerToLocalAsync(string tableName)
        {
            var result = new TableSyncResult { TableName = tableName };
            
            try
            {
                // Get data from SQL Server
                var data = await GetDataFromSqlServerAsync(tableName);
                
                // Because the early return skips InsertDataIntoSQLiteAsync, the local DELETE never
                // runs for an empty source table.
                if (data.Rows.Count == 0)
                {
                    _logger?.LogDebug($"No data found in SQL Server table: {tableName}");
                    return result;
                }
                
                // Existing data in SQLite is cleared inside the insert transaction below
                
                // Insert data into SQLite
                result.RecordsProcessed = await InsertDataIntoSQLiteAsync(tableName, data);
                result.IsSuccess = true;
                
                _logger?.LogDebug($"Synced {result.RecordsProcessed} records for table: {tableName}");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                _logger?.LogError(ex, $"Failed to sync table: {tableName}");
            }
            
            return result;
        }
        
        /// <summary>
        /// Same steps as the download path with source and target swapped; an empty SQLite table
        /// likewise leaves the server table unchanged.
        /// </summary>
        private async Task<TableSyncResult> SyncTableFromLocalToServerAsync(string tableName)
        {
            var result = new TableSyncResult { TableName = tableName };
            
            try
            {
                // Get data from SQLite
                var data = await GetDataFromSQLiteAsync(tableName);
                
                if (data.Rows.Count == 0)
                {
                    _logger?.LogDebug($"No data found in SQLite table: {tableName}");
                    return result;
                }
                
                // Existing data in SQL Server is cleared inside the insert transaction below
                
                // Insert data into SQL Server
                result.RecordsProcessed = await InsertDataIntoSqlServerAsync(tableName, data);
                result.IsSuccess = true;
                
                _logger?.LogDebug($"Uploaded {result.RecordsProcessed} records for table: {tableName}");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                _logger?.LogError(ex, $"Failed to upload table: {tableName}");
            }
            
            return result;
        }

        /// <summary>
        /// Loads the whole table into memory in one DataTable. Fill runs synchronously on the
        /// connection already opened here.
        /// </summary>
        private async Task<DataTable> GetDataFromSqlServerAsync(string tableName)
        {
            using var connection = new SqlConnection(_sqlServerConnectionString);
            await connection.OpenAsync();
            
            // The table name is bracket-quoted rather than parameterized, since identifiers cannot
            // be passed as parameters.
            var command = new SqlCommand($"SELECT * FROM {QuoteSqlServerIdentifier(tableName)}", connection);
            using var adapter = new SqlDataAdapter(command);
            
            var dataTable = new DataTable();
            adapter.Fill(dataTable);
            
            return dataTable;
        }

        /// <summary>
        /// DataTable.Load builds the columns from the reader's schema, so the column names and
        /// order come from the SQLite table as it exists.
        /// </summary>
        private async Task<DataTable> GetDataFromSQLiteAsync(string tableName)
        {
            using var connection = new SqliteConnection(_sqliteConnectionString);
            await connection.OpenAsync();
            
            var command = new SqliteCommand($"SELECT * FROM {QuoteSQLiteIdentifier(tableName)}", connection);
            using var reader = await command.ExecuteReaderAsync();
            
            var dataTable = new DataTable();
            dataTable.Load(reader);
            
            return dataTable;
        }
        
        
        
        /// <summary>
        /// Builds one column definition per server column in ordinal order and issues CREATE TABLE
        /// IF NOT EXISTS. A table that already exists in SQLite is therefore left with its current
        /// definition. When the server query returns no columns, nothing is created and no
        /// exception is raised.
        /// </summary>
        private async Task CreateTableInSQLiteFromServerSchemaAsync(string tableName)
        {
            try
            {
                // Get schema from SQL Server
                using var sqlConnection = new SqlConnection(_sqlServerConnectionString);
                await sqlConnection.OpenAsync();
                
                // COLUMNPROPERTY resolves the table through its quoted schema and name, so the
                // identity flag comes back as an int, 1 for identity columns. The WHERE clause
                // matches on TABLE_NAME alone.
                var schemaCommand = new SqlCommand($@"
                    SELECT 
                        COLUMN_NAME, 
                        DATA_TYPE, 
                        CHARACTER_MAXIMUM_LENGTH, 
                        IS_NULLABLE,
                        COLUMN_DEFAULT,
                        COLUMNPROPERTY(OBJECT_ID(QUOTENAME(TABLE_SCHEMA) + '.' + QUOTENAME(TABLE_NAME)), COLUMN_NAME, 'IsIdentity') AS IS_IDENTITY
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_NAME = @tableName 
                    ORDER BY ORDINAL_POSITION", sqlConnection);
                
                // The table name is a real parameter here because it is compared as a value,
                // unlike the identifiers spliced into the other statements.
                schemaCommand.Parameters.AddWithValue("@tableName", tableName);
                
                var columns = new List<string>();
                using var reader = await schemaCommand.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    var columnName = reader.GetString("COLUMN_NAME");
                    var dataType = reader.GetString("DATA_TYPE");
                    // INFORMATION_SCHEMA reports nullability as the strings YES or NO, so anything
                    // other than YES yields NOT NULL.
                    var isNullable = reader.GetString("IS_NULLABLE") == "YES";
                    
                    var sqliteType = ConvertSqlServerTypeToSQLite(dataType);
                    var nullableText = isNullable ? "" : " NOT NULL";
                    
                    // The server's IDENTITY column becomes SQLite's INTEGER PRIMARY KEY, so a row
                    // inserted offline without it is numbered by SQLite.
                    columns.Add($"{QuoteSQLiteIdentifier(columnName)} {(reader["IS_IDENTITY"] is 1 ? "INTEGER PRIMARY KEY" : sqliteType + nullableText)}");
                }
                
                // An empty list means the server query matched no columns, and a CREATE TABLE with
                // an empty column list would be invalid SQLite.
                if (columns.Count == 0)
                {
                    _logger?.LogWarning($"No columns found for table: {tableName}");
                    return;
                }
                
                // Create table in SQLite
                using var sqliteConnection = new SqliteConnection(_sqliteConnectionString);
                await sqliteConnection.OpenAsync();
                
                // Example: columns Id (identity int) and Name (nvarchar, not null) in table Users
                // give CREATE TABLE IF NOT EXISTS "Users" ("Id" INTEGER PRIMARY KEY, "Name" TEXT
                // NOT NULL).
                var createTableSql = $"CREATE TABLE IF NOT EXISTS {QuoteSQLiteIdentifier(tableName)} ({string.Join(", ", columns)})";
                var createCommand = new SqliteCommand(createTableSql, sqliteConnection);
                await createCommand.ExecuteNonQueryAsync();
                
                _logger?.LogDebug($"Created/verified SQLite table: {tableName}");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Failed to create SQLite table: {tableName}");
                throw;
            }
        }
        
        /// <summary>
        /// Maps by base type name only, since length and precision are not passed in. For example,
        /// decimal becomes REAL and bit becomes INTEGER, and names not listed, such as xml, fall
        /// through to TEXT.
        /// </summary>
        private string ConvertSqlServerTypeToSQLite(string sqlServerType)
        {
            return sqlServerType.ToLower() switch
            {
                "int" or "bigint" or "smallint" or "tinyint" or "bit" => "INTEGER",
                "decimal" or "numeric" or "float" or "real" or "money" or "smallmoney" => "REAL",
                "varchar" or "nvarchar" or "char" or "nchar" or "text" or "ntext" => "TEXT",
                "datetime" or "datetime2" or "smalldatetime" or "date" or "time" => "TEXT",
                "uniqueidentifier" => "TEXT",
                "varbinary" or "binary" or "image" => "BLOB",
                _ => "TEXT" // Default fallback
            };
        }

        /// <summary>
        /// Doubling a closing bracket keeps it inside the identifier: a]b becomes [a]]b].
        /// </summary>
        private static string QuoteSqlServerIdentifier(string name)
        {
            return $"[{name?.Replace("]", "]]")}]";
        }

        /// <summary>
        /// Doubling a double quote keeps it inside the identifier: my"tbl becomes "my""tbl".
        /// </summary>
        private static string QuoteSQLiteIdentifier(string name)
        {
            return $"\"{name?.Replace("\"", "\"\"")}\"";
        }

        /// <summary>
        /// Column names come from the source DataTable, so the SQLite table must have columns with
        /// the same names. Placeholders are numbered by column ordinal.
        /// </summary>
        private async Task<int> InsertDataIntoSQLiteAsync(string tableName, DataTable data)
        {
            if (data.Rows.Count == 0) return 0;

            using var connection = new SqliteConnection(_sqliteConnectionString);
            await connection.OpenAsync();

            // The DELETE and every INSERT share this transaction, so if any insert fails the
            // rollback also restores the rows that were deleted.
            using var transaction = await connection.BeginTransactionAsync();
            try
            {
                // BeginTransactionAsync returns the base DbTransaction type, so it is cast to the
                // provider type that the command constructor takes.
                var clearCommand = new SqliteCommand($"DELETE FROM {QuoteSQLiteIdentifier(tableName)}", connection, (SqliteTransaction)transaction);
                await clearCommand.ExecuteNonQueryAsync();

                var columnNames = string.Join(", ", data.Columns.Cast<DataColumn>().Select(c => QuoteSQLiteIdentifier(c.ColumnName)));
                // Placeholders follow column position: three columns give VALUES (@p0, @p1, @p2),
                // and the loop below binds row[i] to @p{i}.
                var parameterNames = string.Join(", ", data.Columns.Cast<DataColumn>().Select((c, i) => $"@p{i}"));
                var insertSql = $"INSERT INTO {QuoteSQLiteIdentifier(tableName)} ({columnNames}) VALUES ({parameterNames})";

                var recordsInserted = 0;
                foreach (DataRow row in data.Rows)
                {
                    // A new command per row keeps each row's parameter set separate, so a second
                    // AddWithValue for @p0 never collides with the first row's parameter.
                    var command = new SqliteCommand(insertSql, connection, (SqliteTransaction)transaction);

                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        var value = row[i] == DBNull.Value ? DBNull.Value : row[i];
                        command.Parameters.AddWithValue($"@p{i}", value);
                    }

                    await command.ExecuteNonQueryAsync();
                    recordsInserted++;
                }

                // The count returned is the number of INSERT statements executed, one per source
                // row, not a rows-affected total.
                await transaction.CommitAsync();
                return recordsInserted;
            }
            catch
            {
                // Rethrowing after rollback lets SyncTableFromServerToLocalAsync record the
                // message for this table.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Same steps as InsertDataIntoSQLiteAsync with bracket quoting and SqlClient types, so the
        /// server table must expose the SQLite table's column names.
        /// </summary>
        private async Task<int> InsertDataIntoSqlServerAsync(string tableName, DataTable data)
        {
            if (data.Rows.Count == 0) return 0;

            using var connection = new SqlConnection(_sqlServerConnectionString);
            await connection.OpenAsync();

            // On SQL Server the DELETE inside the transaction keeps the old rows in place until
            // commit, and rolls back with any failed insert.
            using var transaction = await connection.BeginTransactionAsync();
            try
            {
                var clearCommand = new SqlCommand($"DELETE FROM {QuoteSqlServerIdentifier(tableName)}", connection, (SqlTransaction)transaction);
                await clearCommand.ExecuteNonQueryAsync();

                var columnNames = string.Join(", ", data.Columns.Cast<DataColumn>().Select(c => QuoteSqlServerIdentifier(c.ColumnName)));
                var parameterNames = string.Join(", ", data.Columns.Cast<DataColumn>().Select((c, i) => $"@p{i}"));
                var insertSql = $"INSERT INTO {QuoteSqlServerIdentifier(tableName)} ({columnNames}) VALUES ({parameterNames})";

                var recordsInserted = 0;
                foreach (DataRow row in data.Rows)
                {
                    var command = new SqlCommand(insertSql, connection, (SqlTransaction)transaction);

                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        var value = row[i] == DBNull.Value ? DBNull.Value : row[i];
                        command.Parameters.AddWithValue($"@p{i}", value);
                    }

                    await command.ExecuteNonQueryAsync();
                    recordsInserted++;
                }

                await transaction.CommitAsync();
                return recordsInserted;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        
        #endregion
    }

    /// <summary>
    /// One result shape serves all three public operations. TableResults holds one entry per
    /// distinct table name processed before any error outside the per-table work.
    /// </summary>
    public class SimpleSyncResult
    {
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public int TotalRecordsSynced { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Computed on each read from the two stamps, which every public method sets on both its
        /// success and failure paths.
        /// </summary>
        public TimeSpan Duration => EndTime - StartTime;
        /// <summary>
        /// Keyed by table name as passed in, so names that differ only in case get separate
        /// entries.
        /// </summary>
        public Dictionary<string, TableSyncResult> TableResults { get; set; } = new();
    }
