using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace BRIBERIX.Core.Cache.Sql
{
    /// <summary>
    /// Manages cached data from Azure SQL Database to local SQLite database
    /// Provides offline capability and improved performance for read operations
    /// </summary>
    public class CacheManager : IDisposable
    {
        #region Fields and Properties
        /// <summary>
        /// Used to open a new SqlConnection both for the reachability check in IsOnlineAsync and
        /// for reading rows during each table refresh.
        /// </summary>
        private readonly string _azureConnectionString;
        private readonly string _sqliteDbPath;
        private readonly ILogger<CacheManager> _logger;
        /// <summary>
        /// Concatenated directly into the metadata SQL text, so it has to stay a plain identifier
        /// that needs no quoting.
        /// </summary>
        private readonly string _cacheMetadataTable = "__cache_metadata";
        private readonly CacheConfiguration _config;
        /// <summary>
        /// Stays null unless EnableAutoRefresh is set, which is why Dispose uses a null-conditional
        /// call on it.
        /// </summary>
        private Timer? _refreshTimer;
        /// <summary>
        /// A count of one lets only one refresh run at a time, whether it comes from the timer,
        /// from RefreshAllCachesAsync or from a single-table refresh, so two refreshes never
        /// rewrite the same SQLite tables at once.
        /// </summary>
        private readonly SemaphoreSlim _cacheSemaphore = new SemaphoreSlim(1, 1);
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new CacheManager instance
        /// </summary>
        /// <param name="azureConnectionString">Connection string for Azure SQL Database</param>
        /// <param name="sqliteDbPath">Path to the local SQLite cache database</param>
        /// <param name="logger">Logger instance for diagnostic messages</param>
        /// <param name="config">Cache configuration settings</param>
        public CacheManager(string azureConnectionString, string sqliteDbPath, ILogger<CacheManager> logger, CacheConfiguration? config = null)
        {
            // Null checks come before any other work, so a bad argument fails before a database
            // file or timer is created.
            _azureConnectionString = azureConnectionString ?? throw new ArgumentNullException(nameof(azureConnectionString));
            _sqliteDbPath = sqliteDbPath ?? throw new ArgumentNullException(nameof(sqliteDbPath));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? new CacheConfiguration();

            // Must run before StartAutoRefresh, because the timer's first tick fires at once and
            // the refresh writes to the metadata table created here.
            InitializeCacheDatabase();

            if (_config.EnableAutoRefresh)
            {
                StartAutoRefresh();
            }
        }
        #endregion

        #region Public Methods - Query Execution
        /// <summary>
        /// Determines whether a query for the given table should be served from the cache
        /// </summary>
        /// <param name="tableName">Name of the table being queried</param>
        /// <param name="connection">Database connection</param>
        /// <returns>True if the cache should be used</returns>
        public async Task<bool> ShouldUseCacheAsync(string tableName, CustomConnection connection)
        {
            // An offline SQLite connection has nothing else to query, so the cache is used no
            // matter how old it is.
            if (connection.CurrentConnectionType == "SQLite")
            {
                return true;
            }

            // When online, the cache is used only if the option is on and the table's data is
            // fresh. For example, with MaxCacheAge of 30 minutes and data cached 45 minutes ago,
            // the status is stale and the query goes live.
            if (_config.PreferCacheWhenOnline)
            {
                var status = await GetCacheStatusAsync(tableName);
                return !status.IsStale;
            }

            // Online and not preferring cache: always go to the source.
            return false;
        }

        /// <summary>
        /// Executes a query and returns results from cache or source database
        /// </summary>
        /// <param name="sql">SQL query to execute</param>
        /// <param name="connection">Database connection</param>
        /// <param name="tableName">Name of the table being queried</param>
        /// <param name="parameters">Optional SQL parameters</param>
        /// <returns>DataTable containing query results</returns>
        public async Task<DataTable> ExecuteQueryAsync(string sql, CustomConnection connection, string tableName, SqlParameter[]? parameters = null)
        {
            bool shouldUseCache = await ShouldUseCacheAsync(tableName, connection);

            if (shouldUseCache)
            {
                _logger.LogDebug("Using cached data for query: {Sql}", sql);
                // The SQL text is run unchanged against SQLite, so a caller that may be served
                // from cache must write SQL that both engines accept.
                return await ExecuteFromCacheAsync(sql, parameters);
            }
            else
            {
                _logger.LogDebug("Using live data for query: {Sql}", sql);
                var result = await ExecuteFromSourceAsync(sql, connection, parameters);

                // A live read of a configured table also refreshes that table's cache. This only
                // happens when CacheOnRead is set.
                if (_config.CacheOnRead && IsTableConfigured(tableName))
                {
                    // The refresh is started on the thread pool and not awaited, so the caller
                    // gets the live result without waiting. The refresh itself waits on the shared
                    // semaphore behind any refresh already running.
                    _ = Task.Run(() => RefreshCacheForTableAsync(tableName));
                }

                return result;
            }
        }
        #endregion

        #region Public Methods - Cache Refresh
        /// <summary>
        /// Refreshes all configured table caches from Azure SQL
        /// </summary>
        public async Task RefreshAllCachesAsync()
        {
            // The reachability check opens its own connection and comes before the semaphore, so
            // an offline call returns at once without blocking other refreshes.
            if (!await IsOnlineAsync())
            {
                _logger.LogWarning("Cannot refresh cache - no connection to source database");
                return;
            }

            // The lock is held across the whole loop, so a single-table refresh requested
            // meanwhile waits until every table is done.
            await _cacheSemaphore.WaitAsync();
            try
            {
                _logger.LogInformation("Starting cache refresh for {Count} tables", _config.Tables.Count);

                // Tables are refreshed one after another in configuration order. A table that
                // still fails after its retries throws out of the loop, and the tables after it
                // are not refreshed in this pass.
                foreach (var tableConfig in _config.Tables)
                {
                    await RefreshCacheForTableAsyncInternal(tableConfig);
                }

                _logger.LogInformation("Cache refresh completed");
            }
            finally
            {
                _cacheSemaphore.Release();
            }
        }

        /// <summary>
        /// Refreshes cache for a specific table
        /// </summary>
        /// <param name="tableName">Name of the table to refresh</param>
        public async Task RefreshCacheForTableAsync(string tableName)
        {
            // Matching ignores case, so "Orders" finds a table configured as "orders". The stored
            // metadata and SQLite table names then come from the configuration's spelling.
            var tableConfig = _config.Tables.FirstOrDefault(t =>
                t.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));

            // Unconfigured tables are skipped with a warning rather than an exception, because
            // this is also the target of the background refresh started by ExecuteQueryAsync.
            if (tableConfig == null)
            {
                _logger.LogWarning("No cache configuration found for table: {TableName}", tableName);
                return;
            }

            await _cacheSemaphore.WaitAsync();
            try
            {
                await RefreshCacheForTableAsyncInternal(tableConfig);
            }
            finally
            {
                _cacheSemaphore.Release();
            }
        }
        #endregion

        #region Public Methods - Cache Status
        /// <summary>
        /// Gets the cache status for a specific table
        /// </summary>
        /// <param name="tableName">Name of the table</param>
        /// <returns>Cache status information</returns>
        public async Task<CacheStatus> GetCacheStatusAsync(string tableName)
        {
            // Each status read opens its own short-lived connection, so GetAllCacheStatusAsync can
            // run several of these at once.
            using var connection = new SqliteConnection($"Data Source={_sqliteDbPath}");
            await connection.OpenAsync();

            using var command = new SqliteCommand(@"
                SELECT LastCached, RecordCount, QueryHash, ErrorMessage 
                FROM " + _cacheMetadataTable + @" 
                WHERE TableName = @tableName", connection);

            command.Parameters.Add("@tableName", SqliteType.Text).Value = tableName;

            using var reader = await command.ExecuteReaderAsync();
            // At most one row can match, because TableName is the primary key of the metadata
            // table.
            if (await reader.ReadAsync())
            {
                // LastCached is stored as text by UpdateCacheMetadataAsync and parsed back here. A
                // row written after a failed refresh has NULL here.
                DateTime? lastCached = reader.IsDBNull(0) ? null : reader.GetDateTime(0);
                int recordCount = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                string? errorMessage = reader.IsDBNull(3) ? null : reader.GetString(3);

                // IsStale is true when the table was never cached successfully or when its age
                // exceeds MaxCacheAge. A failed refresh therefore shows both HasError and IsStale,
                // while RecordCount reads 0.
                var status = new CacheStatus
                {
                    TableName = tableName,
                    LastCached = lastCached,
                    RecordCount = recordCount,
                    IsStale = lastCached is null || (DateTime.UtcNow - lastCached) > _config.MaxCacheAge,
                    HasError = !string.IsNullOrEmpty(errorMessage),
                    ErrorMessage = errorMessage
                };

                return status;
            }

            // No metadata row means the table was never refreshed or was cleared, so it is
            // reported as empty and stale.
            return new CacheStatus { TableName = tableName, IsEmpty = true, IsStale = true };
        }

        /// <summary>
        /// Gets cache status for all configured tables
        /// </summary>
        /// <returns>List of cache status information</returns>
        public async Task<List<CacheStatus>> GetAllCacheStatusAsync()
        {
            // The status reads start together, and Task.WhenAll returns results in the same order
            // as the configured tables.
            var tasks = _config.Tables.Select(t => GetCacheStatusAsync(t.TableName));
            var results = await Task.WhenAll(tasks);
            return results.ToList();
        }
        #endregion

        #region Public Methods - Cache Management
        /// <summary>
        /// Clears cache for a specific table
        /// </summary>
        /// <param name="tableName">Name of the table to clear</param>
        public async Task ClearCacheAsync(string tableName)
        {
            using var connection = new SqliteConnection($"Data Source={_sqliteDbPath}");
            await connection.OpenAsync();

            // The data delete and the metadata delete share one transaction, so either both happen
            // or neither does.
            using var transaction = connection.BeginTransaction();
            try
            {
                // The name is wrapped in brackets, with any closing bracket doubled so it stays
                // inside the identifier. If the cache table does not exist, this statement throws,
                // and the catch below rolls back.
                using (var deleteDataCommand = new SqliteCommand($"DELETE FROM [{tableName?.Replace("]", "]]")}]", connection, transaction))
                {
                    deleteDataCommand.ExecuteNonQuery();
                }

                using (var deleteMetadataCommand = new SqliteCommand(@"
                    DELETE FROM " + _cacheMetadataTable + @" 
                    WHERE TableName = @tableName", connection, transaction))
                {
                    deleteMetadataCommand.Parameters.Add("@tableName", SqliteType.Text).Value = tableName;
                    deleteMetadataCommand.ExecuteNonQuery();
                }

                transaction.Commit();
                _logger.LogInformation("Cleared cache for table: {TableName}", tableName);
            }
            catch
            {
                // Rolling back leaves both the rows and the metadata as they were before the call.
                // The exception is then passed on to the caller.
                transaction.Rollback();
                throw;
            }
        }
        #endregion

        #region Private Methods - Database Initialization
        /// <summary>
        /// Initializes the SQLite cache database and creates metadata table
        /// </summary>
        private void InitializeCacheDatabase()
        {
            try
            {
                // A bare file name has no directory part, so nothing is created and the file goes
                // in the current directory.
                var directory = Path.GetDirectoryName(_sqliteDbPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using var connection = new SqliteConnection($"Data Source={_sqliteDbPath}");
                connection.Open();

                // IF NOT EXISTS makes this step safe to repeat each time a CacheManager is built
                // over an existing file. TableName as the primary key is what lets INSERT OR
                // REPLACE in UpdateCacheMetadataAsync keep one row per table.
                using var command = new SqliteCommand(@"
                    CREATE TABLE IF NOT EXISTS " + _cacheMetadataTable + @" (
                        TableName TEXT PRIMARY KEY,
                        LastCached DATETIME,
                        RecordCount INTEGER,
                        QueryHash TEXT,
                        ErrorMessage TEXT,
                        CreatedDate DATETIME DEFAULT CURRENT_TIMESTAMP
                    )", connection);

                command.ExecuteNonQuery();
                _logger.LogDebug("Cache database initialized at: {Path}", _sqliteDbPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize cache database");
                // The error is logged and rethrown, so a cache file that cannot be created makes
                // the constructor fail.
                throw;
            }
        }
        #endregion

        #region Private Methods - Cache Refresh Implementation
        /// <summary>
        /// Internal method to refresh cache for a specific table with retry logic
        /// </summary>
        /// <param name="tableConfig">Configuration for the table to refresh</param>
        private async Task RefreshCacheForTableAsyncInternal(TableCacheConfig tableConfig)
        {
            const int maxRetries = 3;
            int attempt = 0;

            // Only a wrapped SQLite "database is locked" error is retried. The filter also
            // requires attempt < 2, so the first two failures wait 100 ms and then 200 ms, and a
            // lock on the third attempt, or any other error, propagates at once.
            while (attempt < maxRetries)
            {
                try
                {
                    await RefreshCacheForTableInternal(tableConfig);
                    return; // Success
                }
                catch (InvalidOperationException ex) when (ex.InnerException is SqliteException sqliteEx && sqliteEx.Message.Contains("database is locked") && attempt < maxRetries - 1)
                {
                    // RefreshCacheForTableInternal wraps every failure in an
                    // InvalidOperationException, which is why the filter looks at InnerException
                    // for the SQLite error.
                    _logger.LogWarning("SQLite database locked on attempt {Attempt}, retrying in {Delay}ms",
                        attempt + 1, 100 * (attempt + 1));
                    await Task.Delay(100 * (attempt + 1));
                    attempt++;
                }
            }

            throw new InvalidOperationException($"Failed to refresh cache for table {tableConfig.TableName} after {maxRetries} attempts due to database locks");
        }
        /// <summary>
        /// Internal method to refresh cache for a specific table
        /// </summary>
        /// <param name="tableConfig">Configuration for the table to refresh</param>
        private async Task RefreshCacheForTableInternal(TableCacheConfig tableConfig)
        {
            // Timing covers the whole refresh, including the remote query, and is reported on both
            // success and failure.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                _logger.LogInformation("Refreshing cache for table: {TableName}", tableConfig.TableName);

                using var azureConnection = new SqlConnection(_azureConnectionString);
                await azureConnection.OpenAsync();

                // Rows are streamed from the source reader straight into SQLite, so the remote
                // connection stays open for the whole copy.
                using var azureCommand = new SqlCommand(tableConfig.CacheQuery, azureConnection);
                using var reader = await azureCommand.ExecuteReaderAsync();

                using var sqliteConnection = new SqliteConnection($"Data Source={_sqliteDbPath}");
                await sqliteConnection.OpenAsync();

                // Table creation, deletion of old rows, the inserts and the metadata update all
                // commit together, so a reader of the cache sees either the old snapshot or the
                // new one.
                using var transaction = sqliteConnection.BeginTransaction();
                int recordCount = 0;

                try
                {
                    // The schema check uses only column names and types from the reader, which are
                    // available before the first row is read, so no row is consumed here.
                    await EnsureTableExistsAsync(tableConfig.TableName, reader, sqliteConnection, transaction);

                    // Every refresh is a full reload: all old rows are removed before the new ones
                    // are inserted.
                    using var deleteCommand = new SqliteCommand($"DELETE FROM [{tableConfig.TableName}]", sqliteConnection, transaction);
                    deleteCommand.ExecuteNonQuery();

                    recordCount = await InsertDataFromReaderAsync(tableConfig.TableName, reader, sqliteConnection, transaction);

                    await UpdateCacheMetadataAsync(tableConfig, recordCount, null, sqliteConnection, transaction);

                    transaction.Commit();
                    stopwatch.Stop();

                    _logger.LogInformation("Successfully cached {RecordCount} records for {TableName} in {ElapsedMs}ms",
                        recordCount, tableConfig.TableName, stopwatch.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    // The rollback restores the previous cached rows. The failure is then recorded
                    // in a separate transaction so it is saved even though the data changes were
                    // undone.
                    transaction.Rollback();

                    using var errorTransaction = sqliteConnection.BeginTransaction();
                    // Passing an error message makes UpdateCacheMetadataAsync store LastCached as
                    // NULL and RecordCount as 0, so later status checks report the table as stale
                    // with an error.
                    await UpdateCacheMetadataAsync(tableConfig, 0, ex.Message, sqliteConnection, errorTransaction);
                    errorTransaction.Commit();
                    throw;
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _logger.LogError(ex, "Failed to refresh cache for table {TableName} after {ElapsedMs}ms",
                    tableConfig.TableName, stopwatch.ElapsedMilliseconds);
                // The original exception is kept as InnerException, which the lock-retry filter in
                // RefreshCacheForTableAsyncInternal depends on.
                throw new InvalidOperationException($"Failed to refresh cache for table {tableConfig.TableName}", ex);
            }
        }

        /// <summary>
        /// Ensures the cache table exists with proper schema
        /// </summary>
        private async Task EnsureTableExistsAsync(string tableName, IDataReader reader, SqliteConnection connection, SqliteTransaction transaction)
        {
            using var checkCommand = new SqliteCommand(@"
                SELECT name FROM sqlite_master 
                WHERE type='table' AND name=@tableName", connection, transaction);

            checkCommand.Parameters.Add("@tableName", SqliteType.Text).Value = tableName;

            // ExecuteScalar returns null when sqlite_master has no matching row, meaning the table
            // does not exist yet.
            var exists = await checkCommand.ExecuteScalarAsync();

            // An existing table is kept as it is. If the source query's columns change later, the
            // table is not altered, and the inserts must still fit the old schema.
            if (exists == null)
            {
                var columns = new List<string>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    string columnName = reader.GetName(i);
                    Type dataType = reader.GetFieldType(i);

                    string sqliteType = MapToSqliteType(dataType);
                    // Each column takes the source name in brackets and a storage type from
                    // MapToSqliteType. For example, a column Id of type int becomes "[Id]
                    // INTEGER".
                    columns.Add($"[{columnName}] {sqliteType}");
                }

                string createTableSql = $"CREATE TABLE [{tableName}] ({string.Join(", ", columns)})";
                using var createCommand = new SqliteCommand(createTableSql, connection, transaction);
                createCommand.ExecuteNonQuery();

                _logger.LogDebug("Created cache table: {TableName}", tableName);
            }
        }

        /// <summary>
        /// Inserts data from SQL Server reader into SQLite cache table
        /// </summary>
        private async Task<int> InsertDataFromReaderAsync(string tableName, IDataReader reader, SqliteConnection connection, SqliteTransaction transaction)
        {
            // An empty result returns 0 without building the insert command. The table has already
            // been emptied by the caller, so the cache ends up empty with a fresh LastCached.
            if (!reader.Read()) return 0;

            var columnNames = new List<string>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columnNames.Add(reader.GetName(i));
            }

            // Parameters are named by position, @p0 to @pN-1, so a column name with a space or
            // punctuation still gives a valid parameter name.
            string insertSql = $@"
                INSERT INTO [{tableName}] ([{string.Join("], [", columnNames)}]) 
                VALUES ({string.Join(", ", columnNames.Select((c, i) => $"@p{i}"))})";

            using var insertCommand = new SqliteCommand(insertSql, connection, transaction);

            // Create parameters collection
            for (int i = 0; i < columnNames.Count; i++)
            {
                // The parameters are created once and reused for every row, with only their values
                // replaced inside the loop.
                insertCommand.Parameters.Add($"@p{i}", SqliteType.Text);
            }

            int recordCount = 0;
            // A do-while is used because the first row was already read by the check at the top of
            // this method.
            do
            {
                for (int i = 0; i < columnNames.Count; i++)
                {
                    object? value = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                    // Parameters are set by index, which matches the @p{i} order used when the SQL
                    // was built.
                    insertCommand.Parameters[i].Value = value;
                }

                insertCommand.ExecuteNonQuery();
                recordCount++;

                // Progress is logged once every 1000 rows, for example after the 1000th and 2000th
                // rows.
                if (recordCount % 1000 == 0)
                {
                    _logger.LogDebug("Cached {RecordCount} records for {TableName}...", recordCount, tableName);
                }
            } while (reader.Read());

            return recordCount;
        }

        /// <summary>
        /// Updates cache metadata with refresh status and any error information
        /// </summary>
        private async Task UpdateCacheMetadataAsync(TableCacheConfig config, int recordCount, string? errorMessage, SqliteConnection connection, SqliteTransaction transaction)
        {
            // The hash of the configured query is stored with every metadata write, including
            // writes after a failure.
            string queryHash = ComputeQueryHash(config.CacheQuery);

            using var metadataCommand = new SqliteCommand(@"
                INSERT OR REPLACE INTO " + _cacheMetadataTable + @" 
                (TableName, LastCached, RecordCount, QueryHash, ErrorMessage) 
                VALUES (@tableName, @lastCached, @recordCount, @queryHash, @errorMessage)", connection, transaction);

            metadataCommand.Parameters.Add("@tableName", SqliteType.Text).Value = config.TableName;
            // LastCached is set only on success. Writing NULL on failure is what makes
            // GetCacheStatusAsync treat the table as stale.
            metadataCommand.Parameters.Add("@lastCached", SqliteType.Text).Value =
                string.IsNullOrEmpty(errorMessage) ? (object)DateTime.UtcNow : DBNull.Value;
            metadataCommand.Parameters.Add("@recordCount", SqliteType.Integer).Value = recordCount;
            metadataCommand.Parameters.Add("@queryHash", SqliteType.Text).Value = queryHash;
            metadataCommand.Parameters.Add("@errorMessage", SqliteType.Text).Value = errorMessage ?? (object)DBNull.Value;

            // INSERT OR REPLACE overwrites the table's single metadata row, so the previous
            // LastCached is lost when a failure is recorded.
            metadataCommand.ExecuteNonQuery();
        }
        #endregion

        #region Private Methods - Query Execution
        /// <summary>
        /// Executes a query against the local cache database
        /// </summary>
        private async Task<DataTable> ExecuteFromCacheAsync(string sql, SqlParameter[]? parameters)
        {
            using var connection = new SqliteConnection($"Data Source={_sqliteDbPath}");
            await connection.OpenAsync();

            using var command = new SqliteCommand(sql, connection);

            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    // Only the name and value of each SqlParameter are copied, and a null value is
                    // sent as DBNull. The SqlParameter objects themselves stay unattached to any
                    // command.
                    command.Parameters.AddWithValue(param.ParameterName, param.Value ?? DBNull.Value);
                }
            }

            using var reader = await command.ExecuteReaderAsync();
            var dataTable = new DataTable();
            dataTable.Load(reader);

            return dataTable;
        }

        /// <summary>
        /// Executes a query directly against the source SQL Server database
        /// </summary>
        private async Task<DataTable> ExecuteFromSourceAsync(string sql, CustomConnection connection, SqlParameter[]? parameters)
        {
            // The caller's connection is used as given. It is neither opened nor disposed here, so
            // the caller owns its lifetime and state.
            using var command = connection.CreateCommand();
            command.CommandText = sql;

            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    // The caller's SqlParameter objects are attached directly to this command.
                    command.Parameters.Add(param);
                }
            }

            using var reader = await command.ExecuteReaderAsync();
            var dataTable = new DataTable();
            // DataTable.Load reads the whole result into memory before the method returns.
            dataTable.Load(reader);

            return dataTable;
        }
        #endregion

        #region Private Methods - Helper Methods
        /// <summary>
        /// Checks if there is an active connection to the source database
        /// </summary>
        private async Task<bool> IsOnlineAsync()
        {
            try
            {
                // Reachability means a connection can be opened. The connection is closed again
                // right away, and any exception counts as offline.
                using var connection = new SqlConnection(_azureConnectionString);
                await connection.OpenAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if a table is configured for caching
        /// </summary>
        private bool IsTableConfigured(string tableName)
        {
            return _config.Tables.Any(t =>
                t.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Starts the automatic refresh timer
        /// </summary>
        private void StartAutoRefresh()
        {
            // A due time of zero starts the first refresh as soon as the timer is created, then
            // repeats every RefreshInterval. Exceptions are caught inside the callback because
            // nothing awaits it. A tick that overlaps a running refresh waits on the semaphore.
            _refreshTimer = new Timer(async _ =>
            {
                try
                {
                    await RefreshAllCachesAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Automatic cache refresh failed");
                }
            },
                null, TimeSpan.Zero, _config.RefreshInterval);

            _logger.LogInformation("Auto-refresh started with interval: {Interval}", _config.RefreshInterval);
        }

        /// <summary>
        /// Maps SQL Server data types to SQLite data types
        /// </summary>
        private static string MapToSqliteType(Type type)
        {
            // Whole-number types are stored as INTEGER, and so is bool on the next check.
            if (type == typeof(int) || type == typeof(long) ||
                type == typeof(short) || type == typeof(byte))
                return "INTEGER";

            // decimal is stored as REAL along with double and float.
            if (type == typeof(decimal) || type == typeof(double) ||
                type == typeof(float))
                return "REAL";

            if (type == typeof(bool))
                return "INTEGER";

            // Dates are stored as text. The metadata table reads them back the same way through
            // GetDateTime.
            if (type == typeof(DateTime))
                return "TEXT";

            if (type == typeof(byte[]))
                return "BLOB";

            // Any type not listed above, such as Guid or string, falls back to TEXT.
            return "TEXT";
        }

        /// <summary>
        /// Computes a hash for the cache query to detect changes
        /// </summary>
        private static string ComputeQueryHash(string query)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(query));
            // A SHA-256 digest is 32 bytes, which gives 44 Base64 characters. Only the first 12 of
            // these are kept.
            return Convert.ToBase64String(hash)[..12];
        }
        #endregion

        #region IDisposable Implementation
        /// <summary>
        /// Disposes managed resources
        /// </summary>
        public void Dispose()
        {
            // Disposing the timer stops further ticks. The semaphore is disposed afterwards.
            _refreshTimer?.Dispose();
            _cacheSemaphore?.Dispose();
        }
        #endregion
    }
}
