/*
 * Watches one SQL Server table for new and changed rows by polling, and sends each batch of
 * changes as JSON in an HTTP request that carries a SignalR method name. Tick reads the job
 * parameters, confirms the table exists, opens a connection and calls DiscoverTableStructure.
 * DiscoverTableStructure finds an identity column, an audit-style column and the hashable data
 * columns, then seeds _rowHashes from the newest 500 rows. PollingMode repeats that discovery on a
 * fresh connection, then loops until ShouldStop, calling FetchChangedRows, which compares each
 * row's joined column values against _rowHashes. Rows it returns are serialized, sent and raised
 * through JobTriggered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Agent.Runtime;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Data.SqlClient;

namespace BRIBERIX.Core.Agent.Jobs.MELTEREN
{
    public class BroadcastSqlTableChangeJob : BaseJob
    {
        /// <summary>
        /// Connection that DiscoverTableStructure queries through; FetchChangedRows and
        /// BuildInitialRowHashes open their own short-lived connections instead.
        /// </summary>
        private SqlConnection? _sqlConnection;
        private SqlCommand? _sqlCommand;
        private SqlDependency? _sqlDependency;
        private string? _tableName;
        private string? _connectionString;
        /// <summary>
        /// SignalR method name sent with each broadcast; Tick resets it from the signalRMethod
        /// parameter on every run and falls back to this same default.
        /// </summary>
        private string _signalRMethod = "BroadcastTableChange";
        /// <summary>
        /// Identity column name, or null; it decides whether FetchChangedRows compares per-row
        /// hashes or only the row count.
        /// </summary>
        private string? _identityColumn;
        /// <summary>
        /// First matching audit-style column from DiscoverTableStructure's fixed list; in this
        /// class it only excludes that column from _dataColumns and appears in logs.
        /// </summary>
        private string? _timestampColumn;
        private object? _lastProcessedId;
        private DateTime? _lastProcessedTimestamp;
        /// <summary>
        /// Maps each identity value to the pipe-joined text of its data columns from the last time
        /// the row was read. Without an identity column it instead holds one entry under
        /// "__rowcount__" with the last row count as a string. Entries are only added or
        /// overwritten, never removed.
        /// </summary>
        private Dictionary<object, string> _rowHashes = new Dictionary<object, string>();
        /// <summary>
        /// Ordered column names whose values make up a row's hash; DiscoverTableStructure appends
        /// to it without clearing it first.
        /// </summary>
        private List<string> _dataColumns = new List<string>();
        /// <summary>
        /// When true, each broadcast batch is also logged as indented JSON.
        /// </summary>
        private bool _viewBroadcastTableChangeData = false;

        public override event IAgentJob.JobTriggeredEventHandler? JobTriggered;

        public BroadcastSqlTableChangeJob(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration)
        {
        }

        /// <summary>
        /// Runs one monitoring session. It returns early when parameters are missing or the table
        /// is missing; otherwise it stays inside PollingMode until ShouldStop turns true, so a
        /// single Tick can last as long as the job runs.
        /// </summary>
        public override async Task Tick()
        {
            // A tick already in progress owns the shared fields and connection, so an overlapping
            // call returns without doing anything.
            if (IsRunning)
                return;
            StartTick(true);
            try
            {
                // The ?. together with == true treats a null Parameters dictionary and a missing
                // key the same way, as an absent value.
                _connectionString = Parameters?.TryGetValue("connectionString", out var connStr) == true ? connStr : null;
                _tableName = Parameters?.TryGetValue("tableName", out var table) == true ? table : null;
                _signalRMethod = Parameters?.TryGetValue("signalRMethod", out var method) == true ? method : "BroadcastTableChange";
                // Example: "True" or "true" enables data logging, while "yes" fails bool.TryParse
                // and leaves it false.
                _viewBroadcastTableChangeData = Parameters?.TryGetValue("viewBroadcastTableChangeData", out var viewData) == true && bool.TryParse(viewData, out var parsed) && parsed;
                // Both values are required; returning here still runs the finally block, so
                // EndTick is called.
                if (string.IsNullOrWhiteSpace(_connectionString) || string.IsNullOrWhiteSpace(_tableName))
                {
                    LoggingHelper<BroadcastSqlTableChangeJob>.LogError("connectionString or tableName parameter is missing.", false);
                    return;
                }

                LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Starting BroadcastSqlTableChangeJob for table: {_tableName}", true);
                
                // First, let's verify the table exists
                using (var testConnection = new SqlConnection(_connectionString))
                {
                    // This connection is used only for the existence check and is disposed before
                    // the polling connection opens.
                    await testConnection.OpenAsync();
                    
                    // Check if table exists
                    using (var cmd = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @tableName", testConnection))
                    {
                        // tableName must be a bare table name, because the lookup compares it with
                        // TABLE_NAME alone; a value like dbo.Orders counts 0 and the tick ends
                        // here.
                        cmd.Parameters.AddWithValue("@tableName", _tableName);
                        var tableExists = await cmd.ExecuteScalarAsync();
                        LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Table {_tableName} exists: {tableExists}", true);
                        
                        if (Convert.ToInt32(tableExists) == 0)
                        {
                            LoggingHelper<BroadcastSqlTableChangeJob>.LogError($"Table {_tableName} does not exist in the database.", true);
                            return;
                        }
                    }
                }

                // Force polling mode for better reliability
                LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation("Using polling mode for reliable change detection.", true);
                // Initial connection for polling
                _sqlConnection = new SqlConnection(_connectionString);
                // PollingMode closes this connection and opens its own, and
                // DiscoverTableStructure runs again there. Column names are appended a second
                // time, so each name in _dataColumns appears twice. The fingerprint is still
                // consistent because every hash is built from that same list.
                await _sqlConnection.OpenAsync();
                
                // Auto-discover table structure for enhanced detection
                await DiscoverTableStructure();
                
                // PollingMode does not return until ShouldStop is set, so the finally block runs
                // only after polling ends or after an exception escapes its setup.
                await PollingMode();
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the exception does not propagate past Tick.
                LoggingHelper<BroadcastSqlTableChangeJob>.LogError($"Error in BroadcastSqlTableChangeJob: {ex.Message}", true);
            }
            finally
            {
                try
                {
                    // Only the most recently created connection is closed here. The one opened in
                    // Tick was closed by PollingMode when it opened its own.
                    if (_sqlConnection != null)
                        await _sqlConnection.CloseAsync();
                }
                catch { }
                // EndTick pairs with StartTick on every exit path, including the early returns
                // above.
                EndTick(true);
            }
        }

        /// <summary>
        /// Delegates to PollingMode, which opens a new connection, rediscovers the structure and
        /// loops until ShouldStop.
        /// </summary>
        private async Task ListenForChanges()
        {
            // Skip SqlDependency due to reliability issues
            // Always use polling mode as it's more reliable for change detection
            LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation("Skipping SqlDependency due to reliability issues. Using polling mode directly.", true);
            await PollingMode();
        }

        /// <summary>
        /// The async void signature matches the SqlDependency OnChange delegate. A caller cannot
        /// await it, so the catch below is where its exceptions are handled.
        /// </summary>
        private async void OnTableChange(object sender, SqlNotificationEventArgs e)
        {
            try
            {
                LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Table change detected: {e.Info}, {e.Source}, {e.Type}", true);
                
                // Check if the query is not valid for notifications
                if (e.Info == SqlNotificationInfo.Invalid)
                {
                    LoggingHelper<BroadcastSqlTableChangeJob>.LogWarning("SqlDependency query is not valid for notifications. Falling back to polling mode.", true);
                    // Fall back to polling mode
                    if (_sqlDependency != null)
                    {
                        _sqlDependency.OnChange -= OnTableChange;
                        _sqlDependency = null;
                    }
                    await PollingMode();
                    return;
                }

                // Re-arm the dependency
                if (_sqlDependency != null)
                    _sqlDependency.OnChange -= OnTableChange;
                await ListenForChanges();

                // Only process actual data change notifications, not schema or technical notifications
                if (e.Info == SqlNotificationInfo.Insert || 
                    e.Info == SqlNotificationInfo.Update || 
                    e.Info == SqlNotificationInfo.Delete)
                {
                    LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Processing {e.Info} notification", true);
                    
                    // Always fetch all new/changed rows, regardless of notification type
                    var changedRows = await FetchChangedRows();
                    
                    if (changedRows.Rows.Count > 0)
                    {
                        // Newtonsoft.Json writes a DataTable as an array of row objects keyed by
                        // column name.
                        var json = JsonConvert.SerializeObject(changedRows);
                        if (_viewBroadcastTableChangeData)
                        {
                            var prettyJson = JsonConvert.SerializeObject(changedRows, Formatting.Indented);
                            LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"BroadcastSqlTableChangeJob Data:\n{prettyJson}", true);
                        }
                        var request = new SendAgentMessageRequest
                        {
                            Message = json,
                            AgentHash = AgentHash,
                            Caller = "BroadcastSqlTableChangeJob",
                            Level = 1,
                            Method = _signalRMethod
                        };
                        await HttpHelper.Send(request).ConfigureAwait(false);
                        LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Broadcasted {changedRows.Rows.Count} new/changed records over SignalR", true);
                        // The event is raised only after the send completes; if Send throws, the
                        // catch below logs the error and the event is skipped.
                        JobTriggered?.Invoke(this, new JobTriggeredEventArgs(AgentHash, null, "ALERT_SIGNALR", json));
                    }
                }
                else
                {
                    LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Ignoring notification type: {e.Info} (not a data change)", true);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<BroadcastSqlTableChangeJob>.LogError($"Error handling table change: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Replaces _sqlConnection with a fresh connection, rediscovers the table, then fetches and
        /// broadcasts changes with a 30-second wait after each pass.
        /// </summary>
        private async Task PollingMode()
        {
            LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Starting polling mode for table: {_tableName}", true);
            
            // Recreate connection for polling mode
            if (_sqlConnection != null)
                await _sqlConnection.CloseAsync();
            _sqlConnection = new SqlConnection(_connectionString);
            await _sqlConnection.OpenAsync();
            
            // Auto-discover table structure for enhanced detection
            await DiscoverTableStructure();

            // ShouldStop is checked only between passes, so a stop request can wait for one fetch
            // plus the full delay before the loop exits.
            while (!ShouldStop)
            {
                try
                {
                    // The first pass after discovery usually returns nothing, because
                    // BuildInitialRowHashes already recorded the newest 500 rows; without an
                    // identity column the first pass only stores the row count.
                    var changedRows = await FetchChangedRows();
                    
                    if (changedRows.Rows.Count > 0)
                    {
                        LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Found {changedRows.Rows.Count} new/changed records in polling mode.", true);
                        
                        var json = JsonConvert.SerializeObject(changedRows);
                        if (_viewBroadcastTableChangeData)
                        {
                            var prettyJson = JsonConvert.SerializeObject(changedRows, Formatting.Indented);
                            LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"BroadcastSqlTableChangeJob Data:\n{prettyJson}", true);
                        }
                        var request = new SendAgentMessageRequest
                        {
                            Message = json,
                            AgentHash = AgentHash,
                            Caller = "BroadcastSqlTableChangeJob",
                            Level = 1,
                            Method = _signalRMethod
                        };
                        // FetchChangedRows has already stored the new hashes before this send. If
                        // the send fails, those rows are logged as an error and are not reported
                        // again on later passes, and the loop continues.
                        await HttpHelper.Send(request).ConfigureAwait(false);
                        LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Broadcasted {changedRows.Rows.Count} new/changed records over SignalR (polling mode)", true);
                        JobTriggered?.Invoke(this, new JobTriggeredEventArgs(AgentHash, null, "ALERT_SIGNALR", json));
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper<BroadcastSqlTableChangeJob>.LogError($"Error in polling mode: {ex.Message}", true);
                }

                // Wait before next poll
                await Task.Delay(30000); // Check every 30 seconds
            }

            // Reached only when the loop exits because ShouldStop became true.
            if (_sqlConnection != null)
                await _sqlConnection.CloseAsync();
        }

        /// <summary>
        /// Fills _identityColumn, _timestampColumn and _dataColumns with three INFORMATION_SCHEMA
        /// queries on _sqlConnection, then seeds _rowHashes. Any failure is logged, and whatever
        /// was set before it stays in place.
        /// </summary>
        private async Task DiscoverTableStructure()
        {
            try
            {
                // First, find the identity column - it's the most important
                using (var cmd = new SqlCommand(@"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_NAME = @tableName 
                    AND COLUMNPROPERTY(OBJECT_ID(@tableName), COLUMN_NAME, 'IsIdentity') = 1", _sqlConnection))
                {
                    // OBJECT_ID resolves the bare name, and COLUMNPROPERTY flags the identity
                    // column. ExecuteScalarAsync returns null when no column matches, and the
                    // as-cast keeps that null.
                    cmd.Parameters.AddWithValue("@tableName", _tableName);
                    _identityColumn = await cmd.ExecuteScalarAsync() as string;
                    LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Identity column found: {_identityColumn ?? "None"}", true);
                }

                // Find timestamp column - look for common audit column names
                using (var cmd = new SqlCommand(@"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_NAME = @tableName 
                    AND COLUMN_NAME IN ('ModifiedDate', 'LastModified', 'UpdatedAt', 'Timestamp', 'CreatedDate', 'InsertDate')
                    ORDER BY CASE COLUMN_NAME 
                        WHEN 'ModifiedDate' THEN 1
                        WHEN 'LastModified' THEN 2
                        WHEN 'UpdatedAt' THEN 3
                        WHEN 'Timestamp' THEN 4
                        WHEN 'CreatedDate' THEN 5
                        WHEN 'InsertDate' THEN 6
                        ELSE 7
                    END", _sqlConnection))
                {
                    // The CASE ranking makes ExecuteScalarAsync pick the highest-ranked name
                    // present; e.g. a table with both CreatedDate and UpdatedAt yields UpdatedAt,
                    // since rank 3 beats 5.
                    cmd.Parameters.AddWithValue("@tableName", _tableName);
                    _timestampColumn = await cmd.ExecuteScalarAsync() as string;
                    LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Timestamp column found: {_timestampColumn ?? "None"}", true);
                }

                // Get all data columns (excluding identity and timestamp)
                using (var cmd = new SqlCommand(@"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_NAME = @tableName 
                    AND DATA_TYPE NOT IN ('image', 'text', 'ntext', 'sql_variant', 'xml')
                    ORDER BY ORDINAL_POSITION", _sqlConnection))
                {
                    // Large-object and variant types are left out of the hash. E.g. a table with
                    // Id identity, Name, Notes ntext and UpdatedAt ends with only Name added,
                    // since Notes is filtered by type and Id and UpdatedAt are skipped below.
                    cmd.Parameters.AddWithValue("@tableName", _tableName);
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var columnName = reader.GetString(0);
                            if (columnName != _identityColumn && columnName != _timestampColumn)
                            {
                                _dataColumns.Add(columnName);
                            }
                        }
                    }
                }

                LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Table structure discovered - Identity: {_identityColumn ?? "None"}, Timestamp: {_timestampColumn ?? "None"}, Data Columns: {_dataColumns.Count}", true);

                // Build initial row hashes for comparison
                await BuildInitialRowHashes();
            }
            catch (Exception ex)
            {
                LoggingHelper<BroadcastSqlTableChangeJob>.LogError($"Error discovering table structure: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Wraps a name in square brackets as a T-SQL identifier, doubling any ] inside; e.g.
        /// Order]Lines becomes [Order]]Lines].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Seeds _rowHashes so that the first FetchChangedRows pass reports only rows that change
        /// afterwards. It does nothing when there is no identity column or no hashable column.
        /// </summary>
        private async Task BuildInitialRowHashes()
        {
            if (string.IsNullOrEmpty(_identityColumn) || _dataColumns.Count == 0) return;

            try
            {
                // Get only the 500 most recent rows for hash comparison (better performance for large tables)
                var query = $"SELECT TOP 500 * FROM {QuoteName(_tableName!)} ORDER BY {QuoteName(_identityColumn)} DESC";
                // A separate connection is opened and disposed here; _sqlConnection is not used
                // for this read.
                using (var fetchConnection = new SqlConnection(_connectionString))
                {
                    await fetchConnection.OpenAsync();
                    using (var cmd = new SqlCommand(query, fetchConnection))
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The identity value stays boxed as the reader returns it; later
                            // lookups still match, because boxed numbers of the same type compare
                            // equal by value.
                            var id = reader[_identityColumn];
                            var hash = CalculateRowHash(reader);
                            _rowHashes[id] = hash;
                        }
                    }
                }

                LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Built initial row hashes for {_rowHashes.Count} most recent rows", true);
            }
            catch (Exception ex)
            {
                LoggingHelper<BroadcastSqlTableChangeJob>.LogError($"Error building initial row hashes: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Returns the joined text of the data columns in _dataColumns order, not a digest; e.g.
        /// Name "Ann", Qty 3 and a null Note give "Ann|3|NULL".
        /// </summary>
        private string CalculateRowHash(SqlDataReader reader)
        {
            var values = new List<string>();
            foreach (var column in _dataColumns)
            {
                var value = reader[column];
                values.Add(value == DBNull.Value ? "NULL" : value.ToString() ?? "");
            }
            return string.Join("|", values);
        }

        /// <summary>
        /// Returns the rows that are new or changed since the last call, or an empty table. Errors
        /// are logged, and dt is returned as far as it was filled.
        /// </summary>
        private async Task<DataTable> FetchChangedRows()
        {
            var dt = new DataTable();
            
            try
            {
                // Without an identity column, detection compares COUNT(*) with the value stored
                // under "__rowcount__", so an update that keeps the count unchanged returns
                // nothing.
                if (string.IsNullOrEmpty(_identityColumn))
                {
                    // For tables without identity columns, use a simpler approach
                    LoggingHelper<BroadcastSqlTableChangeJob>.LogWarning($"No identity column found for table {_tableName}. Using row count-based change detection.", true);
                    
                    using (var fetchConnection = new SqlConnection(_connectionString))
                    {
                        await fetchConnection.OpenAsync();
                        using (var cmd = new SqlCommand($"SELECT COUNT(*) FROM {QuoteName(_tableName!)}", fetchConnection))
                        {
                            var currentCount = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                            
                            // Check if we have this table count stored
                            if (!_rowHashes.ContainsKey("__rowcount__"))
                            {
                                // On the first call this stores e.g. "120" and returns an empty
                                // table, so nothing is broadcast until the count moves.
                                _rowHashes["__rowcount__"] = currentCount.ToString();
                                return dt; // First run, just store count
                            }
                            
                            var previousCount = Convert.ToInt32(_rowHashes["__rowcount__"]);
                            // Any difference, up or down, triggers the fetch; e.g. 120 then 118
                            // after two deletes returns up to 500 existing rows.
                            if (currentCount != previousCount)
                            {
                                LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Row count changed from {previousCount} to {currentCount}. Fetching all recent rows.", true);
                                
                                // Fetch all rows (limited to 500 for performance)
                                var fetchQuery = $"SELECT TOP 500 * FROM {QuoteName(_tableName!)}";
                                // No ORDER BY is given, so SQL Server chooses which 500 rows come
                                // back.
                                using (var fetchCmd = new SqlCommand(fetchQuery, fetchConnection))
                                using (var adapter = new SqlDataAdapter(fetchCmd))
                                {
                                    adapter.Fill(dt);
                                }
                                
                                _rowHashes["__rowcount__"] = currentCount.ToString();
                            }
                        }
                    }
                    return dt;
                }

                // Normal identity-based detection for tables with identity columns
                var query = $"SELECT TOP 500 * FROM {QuoteName(_tableName!)} ORDER BY {QuoteName(_identityColumn)} DESC";
                // IDs are collected first and full rows are read in a second query, because the
                // reader must be closed before another command runs on fetchConnection.
                var changedRowIds = new List<object>();

                using (var fetchConnection = new SqlConnection(_connectionString))
                {
                    await fetchConnection.OpenAsync();
                    using (var cmd = new SqlCommand(query, fetchConnection))
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var id = reader[_identityColumn];
                            var currentHash = CalculateRowHash(reader);

                            // Check if this is a new row
                            if (!_rowHashes.ContainsKey(id))
                            {
                                LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"New row detected with ID: {id}", true);
                                changedRowIds.Add(id);
                            }
                            // Check if this row has been updated
                            else if (_rowHashes[id] != currentHash)
                            {
                                LoggingHelper<BroadcastSqlTableChangeJob>.LogInformation($"Modified row detected with ID: {id}", true);
                                changedRowIds.Add(id);
                            }

                            // Stored for every row read, changed or not, so the next pass compares
                            // against this snapshot.
                            _rowHashes[id] = currentHash;
                        }
                    }

                    // Fetch the specific changed rows
                    if (changedRowIds.Count > 0)
                    {
                        // Each ID goes into the IN list as its ToString() text; e.g. IDs 102 and
                        // 101 give IN (102,101).
                        var idList = string.Join(",", changedRowIds.Select(id => id.ToString()));
                        var fetchQuery = $"SELECT * FROM {QuoteName(_tableName!)} WHERE {QuoteName(_identityColumn)} IN ({idList})";
                        
                        using (var cmd = new SqlCommand(fetchQuery, fetchConnection))
                        using (var adapter = new SqlDataAdapter(cmd))
                        {
                            // Rows come back in the order SQL Server chooses, not in the order of
                            // changedRowIds.
                            adapter.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<BroadcastSqlTableChangeJob>.LogError($"Error fetching changed rows: {ex.Message}", true);
            }

            return dt;
        }
    }
}
