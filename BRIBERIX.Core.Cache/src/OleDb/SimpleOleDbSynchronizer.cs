/*
 * Copies whole tables between an OleDb database and a SQLite database, in either direction. Each
 * public method loops over the given table names and hands each one to a per-table routine. That
 * routine reads the full source table into a DataTable and then, in one transaction on the target,
 * deletes every row and inserts the read rows. Every helper opens and disposes its own connection
 * from the two stored connection strings, so no connection or transaction is shared between calls.
 * Results are reported per table and summed into a SimpleSyncResult.
 */
using System.Data.Common;
using System.Data.OleDb;
using Microsoft.Data.Sqlite;

namespace BRIBERIX.Core.Cache.OleDb
{
    /// <summary>
    /// Simple synchronizer for direct data sync between OleDb and SQLite
    /// </summary>
    public class SimpleOleDbSynchronizer
    {
        /// <summary>
        /// Each read, insert or schema helper opens a fresh connection from these strings, so the
        /// instance holds no open resources between calls.
        /// </summary>
        private readonly string _oleDbConnectionString;
        private readonly string _sqliteConnectionString;

        /// <summary>
        /// A null string throws ArgumentNullException here, but an empty or invalid string is only
        /// found when a helper first opens a connection.
        /// </summary>
        public SimpleOleDbSynchronizer(string oleDbConnectionString, string sqliteConnectionString)
        {
            _oleDbConnectionString = oleDbConnectionString ?? throw new ArgumentNullException(nameof(oleDbConnectionString));
            _sqliteConnectionString = sqliteConnectionString ?? throw new ArgumentNullException(nameof(sqliteConnectionString));
        }

        /// <summary>
        /// Synchronize data from OleDb to SQLite (download)
        /// </summary>
        public async Task<SimpleSyncResult> SyncFromOleDbToLocalAsync(string[] tableNames)
        {
            // StartTime is stamped before the loop, so Duration covers every table in the call.
            var result = new SimpleSyncResult { StartTime = DateTime.UtcNow };

            try
            {
                // A table's own failure is caught inside SyncTableFromOleDbToLocalAsync and stored
                // in its TableSyncResult, so the loop goes on to the next name. Only an exception
                // raised outside that routine, such as a null array, reaches the catch below.
                foreach (var tableName in tableNames)
                {
                    var tableResult = await SyncTableFromOleDbToLocalAsync(tableName);
                    // A repeated table name overwrites its dictionary entry, but its count is
                    // added again. For example, ["A","A"] with 3 rows each leaves one entry for
                    // "A" and a total of 6.
                    result.TableResults[tableName] = tableResult;
                    result.TotalRecordsSynced += tableResult.RecordsProcessed;
                }

                // IsSuccess here means the loop finished, and it is set even when some
                // TableResults entries report failure.
                result.IsSuccess = true;
                result.EndTime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Synchronize data from SQLite to OleDb (upload)
        /// </summary>
        public async Task<SimpleSyncResult> SyncFromLocalToOleDbAsync(string[] tableNames)
        {
            var result = new SimpleSyncResult { StartTime = DateTime.UtcNow };

            try
            {
                foreach (var tableName in tableNames)
                {
                    // The upload goes through the same per-table steps as the download, with
                    // SQLite as the source and OleDb as the target.
                    var tableResult = await SyncTableFromLocalToOleDbAsync(tableName);
                    result.TableResults[tableName] = tableResult;
                    result.TotalRecordsSynced += tableResult.RecordsProcessed;
                }

                result.IsSuccess = true;
                result.EndTime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Initialize SQLite database with OleDb schema and data
        /// </summary>
        public async Task<SimpleSyncResult> InitializeSQLiteFromOleDbAsync(string[] tableNames)
        {
            var result = new SimpleSyncResult { StartTime = DateTime.UtcNow };

            try
            {
                // Create SQLite tables first
                foreach (var tableName in tableNames)
                {
                    // A table whose schema can't be read or mirrored throws to the catch below,
                    // which reports it and skips the data copy.
                    await CreateTableInSQLiteFromOleDbSchemaAsync(tableName);
                }

                // Then sync data
                var syncResult = await SyncFromOleDbToLocalAsync(tableNames);

                result.IsSuccess = syncResult.IsSuccess;
                result.ErrorMessage = syncResult.ErrorMessage;
                result.TotalRecordsSynced = syncResult.TotalRecordsSynced;
                // The dictionary object from the download result is reused as is, not copied.
                result.TableResults = syncResult.TableResults;
                result.EndTime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Returns the table's result instead of throwing, so one bad table does not stop the
        /// others.
        /// </summary>
        private async Task<TableSyncResult> SyncTableFromOleDbToLocalAsync(string tableName)
        {
            var result = new TableSyncResult { TableName = tableName };

            try
            {
                // Get data from OleDb
                var data = await GetDataFromOleDbAsync(tableName);
                
                // An empty source table returns early, with RecordsProcessed at 0 and IsSuccess
                // left at its default false, and the target table is not cleared.
                if (data.Rows.Count == 0)
                {
                    return result;
                }

                // Clear and insert into SQLite in one transaction
                result.RecordsProcessed = await InsertDataIntoSQLiteAsync(tableName, data);
                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        private async Task<TableSyncResult> SyncTableFromLocalToOleDbAsync(string tableName)
        {
            var result = new TableSyncResult { TableName = tableName };

            try
            {
                // Get data from SQLite
                var data = await GetDataFromSQLiteAsync(tableName);
                
                if (data.Rows.Count == 0)
                {
                    return result;
                }

                // Clear and insert into OleDb in one transaction
                result.RecordsProcessed = await InsertDataIntoOleDbAsync(tableName, data);
                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Wraps the name in square brackets and doubles any closing bracket inside it, so "a]b"
        /// becomes "[a]]b]"; a null name gives "[]".
        /// </summary>
        private static string QuoteOleDbIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any quote inside it, so a"b becomes "a""b".
        /// </summary>
        private static string QuoteSqliteIdentifier(string name)
        {
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        private async Task<System.Data.DataTable> GetDataFromOleDbAsync(string tableName)
        {
            using var connection = new OleDbConnection(_oleDbConnectionString);
            await connection.OpenAsync();

            // The query selects every column of the table, and the DataTable's column names later
            // become the column list of the INSERT on the other side.
            var command = new OleDbCommand($"SELECT * FROM {QuoteOleDbIdentifier(tableName)}", connection);
            using var adapter = new OleDbDataAdapter(command);
            var dataTable = new System.Data.DataTable();
            // The connection is already open, so Fill uses it as is, and the using declaration
            // closes it when the method returns.
            adapter.Fill(dataTable);
            
            return dataTable;
        }

        private async Task<System.Data.DataTable> GetDataFromSQLiteAsync(string tableName)
        {
            using var connection = new SqliteConnection(_sqliteConnectionString);
            await connection.OpenAsync();

            var command = new SqliteCommand($"SELECT * FROM {QuoteSqliteIdentifier(tableName)}", connection);
            using var reader = await command.ExecuteReaderAsync();
            var dataTable = new System.Data.DataTable();
            // Load reads the reader to its end and builds columns from its result shape, so the
            // whole table is held in memory.
            dataTable.Load(reader);
            
            return dataTable;
        }

        /// <summary>
        /// Mirrors the OleDb table's columns into a SQLite table by reading the column metadata of
        /// an empty result.
        /// </summary>
        private async Task CreateTableInSQLiteFromOleDbSchemaAsync(string tableName)
        {
            try
            {
                // Get schema from OleDb
                using var oleDbConnection = new OleDbConnection(_oleDbConnectionString);
                await oleDbConnection.OpenAsync();

                // WHERE 1=0 returns no rows but still yields the column metadata that
                // GetSchemaTable reads.
                var schemaCommand = new OleDbCommand($"SELECT * FROM {QuoteOleDbIdentifier(tableName)} WHERE 1=0", oleDbConnection);
                using var reader = await schemaCommand.ExecuteReaderAsync();
                var schema = reader.GetSchemaTable();

                if (schema == null || schema.Rows.Count == 0)
                {
                    // If no schema info, create a simple table
                    await CreateSimpleTableInSQLiteAsync(tableName);
                    return;
                }

                // Build column definitions
                var columns = new List<string>();
                foreach (System.Data.DataRow row in schema.Rows)
                {
                    var columnName = row["ColumnName"].ToString();
                    var dataType = row["DataType"].ToString();
                    // AllowDBNull decides whether the column gets NOT NULL.
                    var isNullable = Convert.ToBoolean(row["AllowDBNull"]);

                    // Convert .NET type to SQLite
                    var sqliteType = ConvertOleDbTypeToSQLite(dataType);
                    var nullableText = isNullable ? "" : " NOT NULL";

                    columns.Add($"{QuoteSqliteIdentifier(columnName)} {sqliteType}{nullableText}");
                }

                if (columns.Count == 0)
                {
                    await CreateSimpleTableInSQLiteAsync(tableName);
                    return;
                }

                // Create SQLite table
                using var sqliteConnection = new SqliteConnection(_sqliteConnectionString);
                await sqliteConnection.OpenAsync();

                // IF NOT EXISTS leaves an existing table and its columns as they are, so a changed
                // OleDb schema is not carried over to a table that already exists.
                var createTableSql = $"CREATE TABLE IF NOT EXISTS {QuoteSqliteIdentifier(tableName)} ({string.Join(", ", columns)})";
                var createCommand = new SqliteCommand(createTableSql, sqliteConnection);
                await createCommand.ExecuteNonQueryAsync();
            }
            catch (Exception)
            {
                // The error goes to the caller, as in the SQL Server synchronizer: a generic table
                // made here would keep, through IF NOT EXISTS, columns that no later insert matches.
                throw;
            }
        }

        /// <summary>
        /// Fallback table used when the OleDb query gives no column metadata; its three columns do
        /// not come from the source table.
        /// </summary>
        private async Task CreateSimpleTableInSQLiteAsync(string tableName)
        {
            using var sqliteConnection = new SqliteConnection(_sqliteConnectionString);
            await sqliteConnection.OpenAsync();

            var createTableSql = $@"
                    CREATE TABLE IF NOT EXISTS {QuoteSqliteIdentifier(tableName)} (
                        [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
                        [Data] TEXT,
                        [CreatedDate] TEXT DEFAULT CURRENT_TIMESTAMP
                    )";

            var createCommand = new SqliteCommand(createTableSql, sqliteConnection);
            await createCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Matches substrings in order and returns the first hit. For example, "System.Int32"
        /// contains "Int" and gives INTEGER, "System.DateTime" has no "Int", "Long" or "Short" and
        /// falls to the date check for TEXT, and "System.Byte[]" gives BLOB. Any type name that
        /// matches nothing is stored as TEXT.
        /// </summary>
        private string ConvertOleDbTypeToSQLite(string oleDbType)
        {
            // Basic type conversion
            return oleDbType switch
            {
                var type when type.Contains("Int") || type.Contains("Long") || type.Contains("Short") => "INTEGER",
                var type when type.Contains("Decimal") || type.Contains("Double") || type.Contains("Float") => "REAL",
                var type when type.Contains("DateTime") || type.Contains("Date") || type.Contains("Time") => "TEXT",
                var type when type.Contains("Binary") || type.Contains("Byte") => "BLOB",
                _ => "TEXT"
            };
        }

        /// <summary>
        /// The clear and all rows go in one transaction, so the table is either fully loaded or
        /// left as it was before.
        /// </summary>
        private async Task<int> InsertDataIntoSQLiteAsync(string tableName, System.Data.DataTable data)
        {
            // Returns 0 before opening a connection, so an empty DataTable never clears the
            // target.
            if (data.Rows.Count == 0) return 0;

            using var connection = new SqliteConnection(_sqliteConnectionString);
            await connection.OpenAsync();

            using var transaction = connection.BeginTransaction();
            var recordsInserted = 0;

            try
            {
                // Clear SQLite table
                var clearCommand = new SqliteCommand($"DELETE FROM {QuoteSqliteIdentifier(tableName)}", connection, transaction);
                await clearCommand.ExecuteNonQueryAsync();

                // Build insert query
                var columnNames = string.Join(", ", data.Columns.Cast<System.Data.DataColumn>().Select(c => QuoteSqliteIdentifier(c.ColumnName)));
                // Parameters are named by column position, so with three columns the query ends in
                // VALUES (@p0, @p1, @p2), and the loop below binds them in the same order.
                var parameterNames = string.Join(", ", data.Columns.Cast<System.Data.DataColumn>().Select((c, i) => $"@p{i}"));
                var insertSql = $"INSERT INTO {QuoteSqliteIdentifier(tableName)} ({columnNames}) VALUES ({parameterNames})";

                foreach (System.Data.DataRow row in data.Rows)
                {
                    // A new command is built for each row so that its parameter collection starts
                    // empty.
                    var command = new SqliteCommand(insertSql, connection, transaction);
                    
                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        // DBNull is bound as DBNull.
                        var value = row[i] == DBNull.Value ? DBNull.Value : row[i];
                        command.Parameters.AddWithValue($"@p{i}", value);
                    }

                    await command.ExecuteNonQueryAsync();
                    recordsInserted++;
                }

                // Commit is reached only after every row is inserted, and recordsInserted then
                // equals data.Rows.Count.
                transaction.Commit();
            }
            catch
            {
                // Rollback undoes the DELETE and any rows already inserted, and the rethrow lets
                // SyncTableFromOleDbToLocalAsync record the message.
                transaction.Rollback();
                throw;
            }

            return recordsInserted;
        }

        /// <summary>
        /// Works like InsertDataIntoSQLiteAsync on the OleDb side, with the target's names quoted
        /// in square brackets instead of double quotes.
        /// </summary>
        private async Task<int> InsertDataIntoOleDbAsync(string tableName, System.Data.DataTable data)
        {
            if (data.Rows.Count == 0) return 0;

            using var connection = new OleDbConnection(_oleDbConnectionString);
            await connection.OpenAsync();

            using var transaction = connection.BeginTransaction();
            var recordsInserted = 0;

            try
            {
                // Clear OleDb table
                var clearCommand = new OleDbCommand($"DELETE FROM {QuoteOleDbIdentifier(tableName)}", connection, transaction);
                // The clear is part of the same OleDb transaction as the inserts, so a failed row
                // restores the table's earlier contents.
                await clearCommand.ExecuteNonQueryAsync();

                // Build insert query
                var columnNames = string.Join(", ", data.Columns.Cast<System.Data.DataColumn>().Select(c => QuoteOleDbIdentifier(c.ColumnName)));
                var parameterNames = string.Join(", ", data.Columns.Cast<System.Data.DataColumn>().Select((c, i) => $"@p{i}"));
                var insertSql = $"INSERT INTO {QuoteOleDbIdentifier(tableName)} ({columnNames}) VALUES ({parameterNames})";

                foreach (System.Data.DataRow row in data.Rows)
                {
                    var command = new OleDbCommand(insertSql, connection, transaction);
                    
                    // Values are added in column order under the same @p names used in the INSERT
                    // text.
                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        var value = row[i] == DBNull.Value ? DBNull.Value : row[i];
                        command.Parameters.AddWithValue($"@p{i}", value);
                    }

                    await command.ExecuteNonQueryAsync();
                    recordsInserted++;
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }

            return recordsInserted;
        }
    }

    /// <summary>
    /// Simple sync result
    /// </summary>
    public class SimpleSyncResult
    {
        /// <summary>
        /// True once the table loop completes, even if some entries in TableResults report failure.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Sum of RecordsProcessed over all tables handled in the call.
        /// </summary>
        public int TotalRecordsSynced { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Derived on each read: a start at 10:00:00 and an end at 10:00:05 give 5 seconds. Before
        /// EndTime is set it holds its default value, so the difference is negative.
        /// </summary>
        public TimeSpan Duration => EndTime - StartTime;
        /// <summary>
        /// Keyed by table name as passed in, holding one entry per distinct name.
        /// </summary>
        public Dictionary<string, TableSyncResult> TableResults { get; set; } = new();
    }

    /// <summary>
    /// Table sync result
    /// </summary>
    public class TableSyncResult
    {
        public string TableName { get; set; } = string.Empty;
        /// <summary>
        /// Left false for a table that had no rows to copy, as well as for a table that failed.
        /// </summary>
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Counts rows inserted into the target, which is 0 when the source table is empty or the
        /// insert was rolled back.
        /// </summary>
        public int RecordsProcessed { get; set; }
    }
}
