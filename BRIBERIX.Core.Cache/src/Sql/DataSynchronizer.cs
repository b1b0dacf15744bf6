/*
 * Mirrors a list of tables between a SQL Server database and a local SQLite file. SynchronizeAsync
 * walks the table names in order and hands each one to SynchronizeTableAsync. That method reads
 * both sides into DataTables with GetTableDataAsync, builds the rows to write and passes them to
 * SyncDataOneWay. SyncDataOneWay creates the target table if needed through
 * GenerateCreateTableSql, then replaces its contents inside one transaction in InsertDataAsync.
 * Read failures become empty tables and per-table failures become failed table results, so one bad
 * table does not stop the rest. InitializeSQLiteFromAzureSchemaAsync reuses the same read and
 * create steps to lay out local tables without copying rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BRIBERIX.Core.Cache.Sql
{
    /// <summary>
    /// Copies whole tables between the server and the local SQLite file by emptying the target and
    /// reinserting every source row; in bidirectional mode the source is the server rows plus the
    /// local rows that no server row equals in every column.
    /// </summary>
    public class DataSynchronizer
    {
        private readonly ILogger? _logger;
        private readonly string _azureConnectionString;
        private readonly string _sqliteConnectionString;

        /// <summary>
        /// Both connection strings are required and a null one throws here. The logger may be null,
        /// and every log call is then skipped.
        /// </summary>
        public DataSynchronizer(string azureConnectionString, string sqliteConnectionString, ILogger? logger = null)
        {
            _azureConnectionString = azureConnectionString ?? throw new ArgumentNullException(nameof(azureConnectionString));
            _sqliteConnectionString = sqliteConnectionString ?? throw new ArgumentNullException(nameof(sqliteConnectionString));
            _logger = logger;
        }

        /// <summary>
        /// Synchronizes all tables from Azure SQL to SQLite or vice versa
        /// </summary>
        /// <param name="tableNames">Tables to synchronize</param>
        /// <param name="direction">Sync direction</param>
        /// <returns>Synchronization result</returns>
        public async Task<SynchronizationResult> SynchronizeAsync(string[] tableNames, SyncDirection direction = SyncDirection.Bidirectional)
        {
            // StartedAt is stamped when this object is built, so Duration covers the whole loop
            // below.
            var result = new SynchronizationResult();
            
            try
            {
                // A null tableNames array throws here, inside the try, so it is logged and
                // rethrown like any other failure.
                _logger?.LogInformation($"Starting synchronization for {tableNames.Length} tables in {direction} mode");

                foreach (var tableName in tableNames)
                {
                    // Tables are handled one after another, and each call catches its own errors,
                    // so a failed table shows up as a TableSyncResult with IsSuccess false rather
                    // than as an exception.
                    var tableResult = await SynchronizeTableAsync(tableName, direction);
                    // Dictionary.Add throws on a repeated table name, which ends the whole run
                    // after the earlier tables have already been written.
                    result.TableResults.Add(tableName, tableResult);
                    result.TotalRecordsProcessed += tableResult.RecordsProcessed;
                }

                // True here only means the loop finished; callers must check each entry in
                // TableResults to learn whether every table succeeded.
                result.IsSuccess = true;
                result.CompletedAt = DateTime.UtcNow;

                _logger?.LogInformation($"Synchronization completed successfully. Total records processed: {result.TotalRecordsProcessed}");
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                _logger?.LogError(ex, "Synchronization failed");
                // Because the exception is rethrown, the partly filled result is never returned to
                // the caller on this path.
                throw;
            }

            return result;
        }

        private async Task<TableSyncResult> SynchronizeTableAsync(string tableName, SyncDirection direction)
        {
            var result = new TableSyncResult { TableName = tableName };

            try
            {
                // Get data from both databases
                var azureData = await GetTableDataAsync(_azureConnectionString, tableName, true);
                // Both sides are read before any write, so in bidirectional mode the merge uses
                // both tables as they were before either is replaced.
                var sqliteData = await GetTableDataAsync(_sqliteConnectionString, tableName, false);

                switch (direction)
                {
                    case SyncDirection.AzureToSQLite:
                        result.RecordsProcessed = await SyncDataOneWay(azureData, _sqliteConnectionString, tableName, false);
                        break;
                    case SyncDirection.SQLiteToAzure:
                        result.RecordsProcessed = await SyncDataOneWay(sqliteData, _azureConnectionString, tableName, true);
                        break;
                    // The local rows that no server row equals in every column (compared in the
                    // server's column types) are added to the server rows, and both tables are
                    // replaced with that union, so no row either side held is lost.
                    // RecordsProcessed is the sum of both directions, for example 100 server rows
                    // plus 40 local rows of which 30 are on the server gives 110 + 110 = 220.
                    case SyncDirection.Bidirectional:
                        // When the server read produced columns, its rows are copied in full to
                        // form the base. If it produced none, as when the table is missing there,
                        // only the local schema is cloned, and the loop below then keeps every
                        // local row.
                        var merged = azureData.Columns.Count > 0 ? azureData.Copy() : sqliteData.Clone();
                        // DataRowComparer.Default compares rows value by value across all columns,
                        // so this set holds the server rows by content, not by reference.
                        var serverRows = new HashSet<DataRow>(merged.AsEnumerable(), DataRowComparer.Default);
                        foreach (DataRow row in sqliteData.Rows)
                        {
                            // Adding the row converts its values to the merged table's column
                            // types, so a local Int64 1 can match a server Int32 1. A local row
                            // with more values than merged has columns, or with a value that will
                            // not convert, throws and fails the table.
                            var added = merged.Rows.Add(row.ItemArray);
                            // A local row equal to a server row is removed again. Local rows are
                            // checked only against the server set, so two identical local rows
                            // that the server lacks both stay.
                            if (serverRows.Contains(added)) merged.Rows.Remove(added);
                        }
                        // SQLite is written first and the server second, each in its own
                        // transaction, so a failure in the server write leaves SQLite already
                        // replaced with the merged rows.
                        var azureToSqlite = await SyncDataOneWay(merged, _sqliteConnectionString, tableName, false);
                        var sqliteToAzure = await SyncDataOneWay(merged, _azureConnectionString, tableName, true);
                        result.RecordsProcessed = azureToSqlite + sqliteToAzure;
                        break;
                }

                result.IsSuccess = true;
                _logger?.LogDebug($"Table {tableName} synchronized successfully. Records processed: {result.RecordsProcessed}");
            }
            catch (Exception ex)
            {
                // The error is kept on the table result and not rethrown, which lets
                // SynchronizeAsync go on to the next table.
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                _logger?.LogError(ex, $"Failed to synchronize table: {tableName}");
            }

            return result;
        }

        private async Task<DataTable> GetTableDataAsync(string connectionString, string tableName, bool isAzure)
        {
            // Any read failure, such as a missing table, leaves this table with no columns and no
            // rows, and callers treat that as nothing to copy.
            var dataTable = new DataTable();

            try
            {
                if (isAzure)
                {
                    using var connection = new SqlConnection(connectionString);
                    await connection.OpenAsync();
                    
                    // The whole table name is quoted as one bracketed identifier, so dbo.Users is
                    // looked up as a single name containing a dot, not as a schema and a table.
                    var command = new SqlCommand($"SELECT * FROM {QuoteSqlServerIdentifier(tableName)}", connection);
                    using var adapter = new SqlDataAdapter(command);
                    // Fill infers the DataColumn types from the server's result set; these types
                    // later drive GenerateCreateTableSql and the conversions in the bidirectional
                    // merge.
                    adapter.Fill(dataTable);
                }
                else
                {
                    using var connection = new SqliteConnection(connectionString);
                    await connection.OpenAsync();
                    
                    var command = new SqliteCommand($"SELECT * FROM {QuoteSqliteIdentifier(tableName)}", connection);
                    using var reader = await command.ExecuteReaderAsync();
                    // Load takes its column types from the SQLite reader, and these can differ
                    // from the server's; for example, integer columns may arrive as Int64.
                    dataTable.Load(reader);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, $"Failed to get data from table {tableName} ({(isAzure ? "Azure SQL" : "SQLite")}). Table may not exist.");
                // Return empty table if table doesn't exist
            }

            return dataTable;
        }

        private async Task<int> SyncDataOneWay(DataTable sourceData, string targetConnectionString, string tableName, bool isTargetAzure)
        {
            // An empty source returns before the DELETE, so the target keeps its current rows; a
            // table missing on the server, for example, leaves the local copy untouched in
            // AzureToSQLite mode.
            if (sourceData.Rows.Count == 0)
                return 0;

            // Creation has to come first because InsertDataAsync expects the table to exist. Any
            // insert error is logged here and rethrown to SynchronizeTableAsync, which records it.
            try
            {
                // First, ensure target table exists with proper schema
                await EnsureTableExistsAsync(targetConnectionString, tableName, sourceData, isTargetAzure);
                
                // Clear existing data and insert new data in one transaction
                return await InsertDataAsync(targetConnectionString, tableName, sourceData, isTargetAzure);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Failed to sync data to {tableName}");
                throw;
            }
        }

        private async Task EnsureTableExistsAsync(string connectionString, string tableName, DataTable schema, bool isAzure)
        {
            // Every failure here, including a real creation error, is only logged at debug level;
            // a table that still does not exist then surfaces as an error from the DELETE in
            // InsertDataAsync.
            try
            {
                var createTableSql = GenerateCreateTableSql(tableName, schema, isAzure);

                if (isAzure)
                {
                    using var connection = new SqlConnection(connectionString);
                    await connection.OpenAsync();
                    
                    var command = new SqlCommand(createTableSql, connection);
                    await command.ExecuteNonQueryAsync();
                }
                else
                {
                    using var connection = new SqliteConnection(connectionString);
                    await connection.OpenAsync();
                    
                    var command = new SqliteCommand(createTableSql, connection);
                    await command.ExecuteNonQueryAsync();
                }

                _logger?.LogDebug($"Ensured table {tableName} exists in {(isAzure ? "Azure SQL" : "SQLite")}");
            }
            catch (Exception ex)
            {
                // Table might already exist, which is fine
                _logger?.LogDebug(ex, $"Table creation for {tableName} failed, it may already exist");
            }
        }

        private string GenerateCreateTableSql(string tableName, DataTable schema, bool isAzure)
        {
            var columns = new List<string>();
            
            foreach (DataColumn column in schema.Columns)
            {
                // Column types come from each DataColumn's .NET type rather than from either
                // database's declared types, so the created table reflects whatever types the read
                // produced.
                var dataType = isAzure ? GetSqlServerDataType(column.DataType) : GetSQLiteDataType(column.DataType);
                columns.Add($"{(isAzure ? QuoteSqlServerIdentifier(column.ColumnName) : QuoteSqliteIdentifier(column.ColumnName))} {dataType}");
            }

            // The server test passes the bracketed name to OBJECT_ID inside a string literal, so
            // single quotes are doubled as well. A table named Order's becomes N'[Order''s]' in
            // the test and [Order's] in CREATE TABLE. A schema with no columns gives an empty
            // column list, which neither database accepts.
            var createSql = isAzure 
                ? $"IF OBJECT_ID(N'{QuoteSqlServerIdentifier(tableName).Replace("'", "''")}', N'U') IS NULL CREATE TABLE {QuoteSqlServerIdentifier(tableName)} ({string.Join(", ", columns)})"
                : $"CREATE TABLE IF NOT EXISTS {QuoteSqliteIdentifier(tableName)} ({string.Join(", ", columns)})";

            return createSql;
        }

        private static string QuoteSqlServerIdentifier(string name)
        {
            // Closing brackets are doubled so the name cannot end the identifier early; for
            // example, a]b becomes [a]]b]. A null name yields [] because string concatenation
            // treats null as empty.
            return "[" + name?.Replace("]", "]]") + "]";
        }

        private static string QuoteSqliteIdentifier(string name)
        {
            // The SQLite version follows the same rule with double quotes: a"b becomes "a""b".
            return "\"" + name?.Replace("\"", "\"\"") + "\"";
        }

        private string GetSqlServerDataType(Type type)
        {
            // Matching is on Type.Name, so unlisted types such as Int16 or byte arrays fall back
            // to NVARCHAR(MAX). Decimals get a fixed precision of 18 and a scale of 2.
            return type.Name switch
            {
                "String" => "NVARCHAR(MAX)",
                "Int32" => "INT",
                "Int64" => "BIGINT",
                "Boolean" => "BIT",
                "DateTime" => "DATETIME2",
                "Decimal" => "DECIMAL(18,2)",
                "Double" => "FLOAT",
                "Guid" => "UNIQUEIDENTIFIER",
                _ => "NVARCHAR(MAX)"
            };
        }

        private string GetSQLiteDataType(Type type)
        {
            // Integers and booleans map to INTEGER, decimal and floating numbers to REAL, and
            // strings, dates, GUIDs and any unlisted type to TEXT.
            return type.Name switch
            {
                "String" => "TEXT",
                "Int32" or "Int64" or "Boolean" => "INTEGER",
                "DateTime" => "TEXT",
                "Decimal" or "Double" => "REAL",
                "Guid" => "TEXT",
                _ => "TEXT"
            };
        }

        private async Task<int> InsertDataAsync(string connectionString, string tableName, DataTable data, bool isAzure)
        {
            // When the method returns normally, this equals the row count of data, since every row
            // is inserted exactly once.
            int recordsInserted = 0;

            if (isAzure)
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();
                // The DELETE and all inserts share this transaction. If any statement throws, the
                // using block disposes the transaction uncommitted and the target keeps its old
                // rows.
                using var transaction = connection.BeginTransaction();
                await new SqlCommand($"DELETE FROM {QuoteSqlServerIdentifier(tableName)}", connection, transaction).ExecuteNonQueryAsync();

                foreach (DataRow row in data.Rows)
                {
                    var columns = string.Join(", ", data.Columns.Cast<DataColumn>().Select(c => QuoteSqlServerIdentifier(c.ColumnName)));
                    // Parameters are named by column position, @param0 for the first column and so
                    // on, so the i-th value added below lines up with the i-th column name.
                    var parameters = string.Join(", ", data.Columns.Cast<DataColumn>().Select((c, i) => $"@param{i}"));
                    var insertSql = $"INSERT INTO {QuoteSqlServerIdentifier(tableName)} ({columns}) VALUES ({parameters})";

                    var command = new SqlCommand(insertSql, connection, transaction);

                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        // AddWithValue infers each parameter's SQL type from the .NET type of the
                        // row value.
                        command.Parameters.AddWithValue($"@param{i}", row[i] ?? DBNull.Value);
                    }

                    await command.ExecuteNonQueryAsync();
                    recordsInserted++;
                }

                // Commit runs only after every row is inserted, which makes the replace
                // all-or-nothing.
                transaction.Commit();
            }
            else
            {
                using var connection = new SqliteConnection(connectionString);
                await connection.OpenAsync();
                using var transaction = connection.BeginTransaction();
                // SQLite follows the same steps: clear the table, insert each row with positional
                // parameters, then commit once.
                await new SqliteCommand($"DELETE FROM {QuoteSqliteIdentifier(tableName)}", connection, transaction).ExecuteNonQueryAsync();

                foreach (DataRow row in data.Rows)
                {
                    var columns = string.Join(", ", data.Columns.Cast<DataColumn>().Select(c => QuoteSqliteIdentifier(c.ColumnName)));
                    var parameters = string.Join(", ", data.Columns.Cast<DataColumn>().Select((c, i) => $"@param{i}"));
                    var insertSql = $"INSERT INTO {QuoteSqliteIdentifier(tableName)} ({columns}) VALUES ({parameters})";

                    var command = new SqliteCommand(insertSql, connection, transaction);

                    for (int i = 0; i < data.Columns.Count; i++)
                    {
                        command.Parameters.AddWithValue($"@param{i}", row[i] ?? DBNull.Value);
                    }

                    await command.ExecuteNonQueryAsync();
                    recordsInserted++;
                }

                transaction.Commit();
            }

            return recordsInserted;
        }

        /// <summary>
        /// Creates a SQLite database with the same schema as Azure SQL
        /// </summary>
        /// <param name="tableNames">Tables to replicate</param>
        public async Task InitializeSQLiteFromAzureSchemaAsync(string[] tableNames)
        {
            _logger?.LogInformation("Initializing SQLite database with Azure SQL schema");

            try
            {
                // Each table is read in full from the server only to get its column names and
                // types; no rows are written locally. A table that cannot be read yields no
                // columns, so its create statement fails and is only logged, leaving that table
                // absent without an exception.
                foreach (var tableName in tableNames)
                {
                    // Get schema from Azure SQL
                    var schemaData = await GetTableDataAsync(_azureConnectionString, tableName, true);
                    
                    // Create equivalent table in SQLite
                    await EnsureTableExistsAsync(_sqliteConnectionString, tableName, schemaData, false);
                }

                _logger?.LogInformation($"SQLite database initialized with schema for {tableNames.Length} tables");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to initialize SQLite database schema");
                throw;
            }
        }
    }

    public class SynchronizationResult
    {
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        public DateTime? CompletedAt { get; set; }
        /// <summary>
        /// Stays zero until CompletedAt is set, and that happens only after the loop over all
        /// tables finishes.
        /// </summary>
        public TimeSpan Duration => CompletedAt?.Subtract(StartedAt) ?? TimeSpan.Zero;
        public int TotalRecordsProcessed { get; set; }
        /// <summary>
        /// Keyed by the table names exactly as passed to SynchronizeAsync.
        /// </summary>
        public Dictionary<string, TableSyncResult> TableResults { get; set; } = new();
    }

    public class TableSyncResult
    {
        public string TableName { get; set; } = string.Empty;
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// In Bidirectional mode this counts rows written to both sides, so it is twice the merged
        /// row count.
        /// </summary>
        public int RecordsProcessed { get; set; }
    }
}
