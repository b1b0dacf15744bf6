/*
 * Keeps a local SQLite copy of tables read from an OLE DB source and decides, per query, whether
 * to answer from that copy or from the live connection. Construction creates the SQLite file and a
 * metadata table, then can start a timer that reloads every configured table. A reload runs the
 * table's configured query against the source, rebuilds the matching SQLite table inside one
 * transaction, and records the time, row count and a query hash in the metadata table. Freshness
 * checks later read that row back, and ExecuteQueryAsync uses them to route each read.
 */
using System.Data;
using System.Data.OleDb;
using Microsoft.Data.Sqlite;

namespace BRIBERIX.Core.Cache.OleDb
{
    /// <summary>
    /// The only field that changes after construction is the refresh timer. Each database call
    /// opens and disposes its own connection, so methods share no connection state. Dispose stops
    /// the timer.
    /// </summary>
    public class OleDbCacheManager : IDisposable
    {
        private readonly string _oleDbConnectionString;
        private readonly string _sqliteDbPath;
        private readonly CacheConfiguration _config;
        private Timer? _refreshTimer;
        /// <summary>
        /// This name is spliced into SQL text rather than passed as a parameter, because a table
        /// name cannot be a parameter.
        /// </summary>
        private readonly string _cacheMetadataTable = "__cache_metadata";

        /// <summary>
        /// A null connection string or path throws ArgumentNullException. A null config falls back
        /// to defaults, which turn on hourly auto refresh.
        /// </summary>
        public OleDbCacheManager(string oleDbConnectionString, string sqliteDbPath, CacheConfiguration? config = null)
        {
            _oleDbConnectionString = oleDbConnectionString ?? throw new ArgumentNullException(nameof(oleDbConnectionString));
            _sqliteDbPath = sqliteDbPath ?? throw new ArgumentNullException(nameof(sqliteDbPath));
            _config = config ?? new CacheConfiguration();

            // Setup runs before the timer starts, so the first timer tick finds the metadata table
            // present. A setup failure surfaces here as InvalidOperationException.
            InitializeCacheDatabase();

            if (_config.EnableAutoRefresh)
            {
                StartAutoRefresh();
            }
        }

        /// <summary>
        /// A connection that reports "SQLite" always uses the cache, whatever its age. Otherwise
        /// the cache is used only when PreferCacheWhenOnline is set and the table's metadata is
        /// younger than MaxCacheAge. A table with no metadata row counts as stale, so the read goes
        /// to the source.
        /// </summary>
        public async Task<bool> ShouldUseCacheAsync(string tableName, CustomOleDbConnection connection)
        {
            if (connection.CurrentConnectionType == "SQLite")
                return true;

            if (_config.PreferCacheWhenOnline)
            {
                var status = await GetCacheStatusAsync(tableName);
                return !status.IsStale;
            }

            return false;
        }

        /// <summary>
        /// The same sql text runs against whichever store is chosen, so it must be valid for both
        /// SQLite and the OLE DB provider. tableName serves only to make the routing choice and to
        /// pick the background reload.
        /// </summary>
        public async Task<DataTable> ExecuteQueryAsync(string sql, CustomOleDbConnection connection, string tableName, OleDbParameter[]? parameters = null)
        {
            if (await ShouldUseCacheAsync(tableName, connection))
            {
                return await ExecuteFromCacheAsync(sql, parameters);
            }
            else
            {
                var result = await ExecuteFromSourceAsync(sql, connection, parameters);
                
                // Refresh cache in the background if configured
                if (_config.CacheOnRead && IsTableConfigured(tableName))
                {
                    // Fire-and-forget: the live result returns at once while the reload runs on
                    // the thread pool. The configured-table check avoids starting a task for names
                    // the configuration does not know.
                    _ = Task.Run(() => RefreshCacheForTableAsync(tableName));
                }
                
                return result;
            }
        }

        public async Task RefreshAllCachesAsync()
        {
            // One probe connection decides for the whole batch. If the source cannot be opened, no
            // table is reloaded and no metadata changes.
            if (!await IsOnlineAsync()) return;

            // All tables reload concurrently, each with its own source and SQLite connections.
            // Awaiting WhenAll waits for every reload and then rethrows if any of them failed.
            var tasks = _config.Tables.Select(RefreshCacheForTableAsync);
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// The table lookup ignores case. A name that is not in the configuration returns quietly
        /// without touching the cache.
        /// </summary>
        public async Task RefreshCacheForTableAsync(string tableName)
        {
            var tableConfig = _config.Tables.FirstOrDefault(t => 
                t.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
            if (tableConfig == null) return;

            await RefreshCacheForTableAsync(tableConfig);
        }

        /// <summary>
        /// Reads one metadata row. Staleness is measured from the UtcNow stamp written at refresh:
        /// with the default MaxCacheAge of four hours, data cached five hours ago is stale and data
        /// cached three hours ago is fresh. A failed refresh stores a null LastCached, so it also
        /// reads as stale. With no row at all, both IsEmpty and IsStale are set.
        /// </summary>
        public async Task<CacheStatus> GetCacheStatusAsync(string tableName)
        {
            using var connection = new SqliteConnection($"Data Source={_sqliteDbPath}");
            await connection.OpenAsync();

            using var command = new SqliteCommand($@"
                SELECT LastCached, RecordCount, QueryHash, ErrorMessage 
                FROM {_cacheMetadataTable} 
                WHERE TableName = @tableName", connection);
            
            command.Parameters.AddWithValue("@tableName", tableName);
            
            using var reader = await command.ExecuteReaderAsync();
            
            if (await reader.ReadAsync())
            {
                var lastCached = reader.IsDBNull(0) ? (DateTime?)null : reader.GetDateTime(0);
                var recordCount = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                var errorMessage = reader.IsDBNull(3) ? null : reader.GetString(3);

                return new CacheStatus
                {
                    TableName = tableName,
                    LastCached = lastCached,
                    RecordCount = recordCount,
                    IsStale = lastCached == null || DateTime.UtcNow - lastCached.Value > _config.MaxCacheAge,
                    HasError = !string.IsNullOrEmpty(errorMessage),
                    ErrorMessage = errorMessage
                };
            }

            return new CacheStatus { TableName = tableName, IsEmpty = true, IsStale = true };
        }

        /// <summary>
        /// Returns one status per configured table, in configuration order, each read on its own
        /// connection. SQLite tables that are not in the configuration are not reported.
        /// </summary>
        public async Task<List<CacheStatus>> GetAllCacheStatusAsync()
        {
            var tasks = _config.Tables.Select(t => GetCacheStatusAsync(t.TableName));
            var results = await Task.WhenAll(tasks);
            return results.ToList();
        }

        /// <summary>
        /// Deletes the rows and the metadata row in one transaction, so a table never keeps data
        /// without metadata or metadata without data. The table itself stays, so a later refresh
        /// reuses its schema. The name is double-quoted with embedded quotes doubled, because
        /// identifiers cannot be parameters. If the table is missing, the DELETE throws, and the
        /// transaction is rolled back and the exception rethrown.
        /// </summary>
        public async Task ClearCacheAsync(string tableName)
        {
            using var connection = new SqliteConnection($"Data Source={_sqliteDbPath}");
            await connection.OpenAsync();

            using var transaction = connection.BeginTransaction();
            
            try
            {
                // Delete cached data
                using var deleteDataCommand = new SqliteCommand(
                    $"DELETE FROM \"{(tableName ?? string.Empty).Replace("\"", "\"\"")}\"", 
                    connection, 
                    transaction);
                deleteDataCommand.ExecuteNonQuery();

                // Delete metadata
                using var deleteMetadataCommand = new SqliteCommand($@"
                    DELETE FROM {_cacheMetadataTable} 
                    WHERE TableName = @tableName", connection, transaction);
                deleteMetadataCommand.Parameters.AddWithValue("@tableName", tableName);
                deleteMetadataCommand.ExecuteNonQuery();

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Synchronous because it runs from the constructor.
        /// </summary>
        private void InitializeCacheDatabase()
        {
            try
            {
                // Ensure directory exists
                var directory = Path.GetDirectoryName(_sqliteDbPath);
                // A bare file name gives an empty directory, meaning the current one, so nothing
                // is created.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using var connection = new SqliteConnection($"Data Source={_sqliteDbPath}");
                connection.Open();

                // Create cache metadata table
                using var createMetadataTable = new SqliteCommand($@"
                    CREATE TABLE IF NOT EXISTS {_cacheMetadataTable} (
                        TableName TEXT PRIMARY KEY,
                        LastCached DATETIME,
                        RecordCount INTEGER,
                        QueryHash TEXT,
                        ErrorMessage TEXT,
                        CreatedDate DATETIME DEFAULT CURRENT_TIMESTAMP
                    )", connection);
                
                // TableName is the primary key, which lets UpdateCacheMetadataAsync use INSERT OR
                // REPLACE to keep exactly one row per table.
                createMetadataTable.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to initialize cache database", ex);
            }
        }

        /// <summary>
        /// Streams from the source straight into one SQLite transaction: create the table if
        /// absent, empty it, refill it, then update its metadata. The refresh opens its own source
        /// connection instead of using the caller's. On failure the transaction is rolled back, so
        /// the previous rows remain, and a separate transaction records the error message. The
        /// exception then surfaces wrapped in InvalidOperationException naming the table.
        /// </summary>
        private async Task RefreshCacheForTableAsync(TableCacheConfig tableConfig)
        {
            try
            {
                using var sourceConnection = new OleDbConnection(_oleDbConnectionString);
                await sourceConnection.OpenAsync();

                using var sourceCommand = new OleDbCommand(tableConfig.CacheQuery, sourceConnection);
                using var reader = await sourceCommand.ExecuteReaderAsync();

                using var cacheConnection = new SqliteConnection($"Data Source={_sqliteDbPath}");
                await cacheConnection.OpenAsync();

                using var transaction = cacheConnection.BeginTransaction();

                try
                {
                    // Create cache table if missing
                    await EnsureTableExistsAsync(tableConfig.TableName, reader, cacheConnection, transaction);

                    // Clear existing data
                    using var deleteCommand = new SqliteCommand(
                        $"DELETE FROM [{tableConfig.TableName}]", 
                        cacheConnection, 
                        transaction);
                    deleteCommand.ExecuteNonQuery();

                    // Insert new data
                    var recordCount = await InsertDataFromReaderAsync(tableConfig.TableName, reader, cacheConnection, transaction);

                    // Update metadata
                    await UpdateCacheMetadataAsync(tableConfig, recordCount, null, cacheConnection, transaction);

                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    
                    // Update error in metadata
                    using var errorTransaction = cacheConnection.BeginTransaction();
                    // Records zero rows and the message. A non-empty message makes
                    // UpdateCacheMetadataAsync store a null LastCached, which marks the table
                    // stale.
                    await UpdateCacheMetadataAsync(tableConfig, 0, ex.Message, cacheConnection, errorTransaction);
                    errorTransaction.Commit();
                    
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to refresh cache for table {tableConfig.TableName}", ex);
            }
        }

        /// <summary>
        /// Existence is checked in sqlite_master, with the name passed as a parameter. When the
        /// table is missing, each reader column becomes a bracketed column whose type comes from
        /// MapToSqliteType; for example, an Int32 column named Id becomes "[Id] INTEGER".
        /// </summary>
        private async Task EnsureTableExistsAsync(string tableName, IDataReader reader, SqliteConnection connection, SqliteTransaction transaction)
        {
            // Check if table exists
            using var checkCommand = new SqliteCommand(@"
                SELECT name FROM sqlite_master 
                WHERE type='table' AND name=@tableName", connection, transaction);
            checkCommand.Parameters.AddWithValue("@tableName", tableName);
            
            var exists = await checkCommand.ExecuteScalarAsync();
            if (exists != null) return; // Table already exists

            // Create table based on reader schema
            var columns = new List<string>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var columnName = reader.GetName(i);
                var dataType = reader.GetFieldType(i);
                var sqliteType = MapToSqliteType(dataType);
                columns.Add($"[{columnName}] {sqliteType}");
            }

            var createTableSql = $"CREATE TABLE [{tableName}] ({string.Join(", ", columns)})";
            using var createCommand = new SqliteCommand(createTableSql, connection, transaction);
            createCommand.ExecuteNonQuery();
        }

        private async Task<int> InsertDataFromReaderAsync(string tableName, IDataReader reader, SqliteConnection connection, SqliteTransaction transaction)
        {
            if (!reader.Read()) return 0;

            var columnNames = new List<string>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columnNames.Add(reader.GetName(i));
            }

            var insertSql = $@"
                INSERT INTO [{tableName}] ([{string.Join("], [", columnNames)}]) 
                VALUES ({string.Join(", ", columnNames.Select((c, i) => $"@p{i}"))})";

            using var insertCommand = new SqliteCommand(insertSql, connection, transaction);
            
            // Add parameters
            for (int i = 0; i < columnNames.Count; i++)
            {
                insertCommand.Parameters.Add($"@p{i}", SqliteType.Text);
            }

            var recordCount = 0;
            do
            {
                for (int i = 0; i < columnNames.Count; i++)
                {
                    // Database nulls are bound as DBNull.Value so they are stored as SQL NULL.
                    var value = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                    insertCommand.Parameters[i].Value = value;
                }
                insertCommand.ExecuteNonQuery();
                // This count becomes the RecordCount stored in the metadata.
                recordCount++;
            }
            while (reader.Read());

            return recordCount;
        }

        /// <summary>
        /// The hash is taken over the configured query text, so the row records which query
        /// produced the data. LastCached gets UtcNow only when there is no error message; otherwise
        /// it stores NULL.
        /// </summary>
        private async Task UpdateCacheMetadataAsync(TableCacheConfig config, int recordCount, string? errorMessage, SqliteConnection connection, SqliteTransaction transaction)
        {
            var queryHash = ComputeQueryHash(config.CacheQuery);
            
            using var metadataCommand = new SqliteCommand($@"
                INSERT OR REPLACE INTO {_cacheMetadataTable} 
                (TableName, LastCached, RecordCount, QueryHash, ErrorMessage) 
                VALUES (@tableName, @lastCached, @recordCount, @queryHash, @errorMessage)", connection, transaction);
            
            metadataCommand.Parameters.AddWithValue("@tableName", config.TableName);
            metadataCommand.Parameters.AddWithValue("@lastCached", string.IsNullOrEmpty(errorMessage) ? DateTime.UtcNow : DBNull.Value);
            metadataCommand.Parameters.AddWithValue("@recordCount", recordCount);
            metadataCommand.Parameters.AddWithValue("@queryHash", queryHash);
            metadataCommand.Parameters.AddWithValue("@errorMessage", errorMessage ?? (object)DBNull.Value);
            
            metadataCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the caller's SQL against the SQLite file. Each OleDbParameter is carried over by
        /// name and value only, and a null Value becomes NULL.
        /// </summary>
        private async Task<DataTable> ExecuteFromCacheAsync(string sql, OleDbParameter[]? parameters)
        {
            using var connection = new SqliteConnection($"Data Source={_sqliteDbPath}");
            await connection.OpenAsync();

            using var command = new SqliteCommand(sql, connection);
            
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    command.Parameters.AddWithValue(param.ParameterName, param.Value ?? DBNull.Value);
                }
            }

            using var reader = await command.ExecuteReaderAsync();
            var dataTable = new DataTable();
            dataTable.Load(reader);
            return dataTable;
        }

        /// <summary>
        /// Runs on the caller's connection, which this method neither opens nor closes. The
        /// caller's parameter objects are added to the command directly.
        /// </summary>
        private async Task<DataTable> ExecuteFromSourceAsync(string sql, CustomOleDbConnection connection, OleDbParameter[]? parameters)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    command.Parameters.Add(param);
                }
            }

            using var reader = await command.ExecuteReaderAsync();
            var dataTable = new DataTable();
            dataTable.Load(reader);
            return dataTable;
        }

        /// <summary>
        /// "Online" means a source connection can be opened. Any exception counts as offline, and
        /// the probe connection is disposed straight away.
        /// </summary>
        private async Task<bool> IsOnlineAsync()
        {
            try
            {
                using var connection = new OleDbConnection(_oleDbConnectionString);
                await connection.OpenAsync();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool IsTableConfigured(string tableName)
        {
            return _config.Tables.Any(t => 
                t.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A due time of zero starts the first refresh at once on a pool thread, which then repeats
        /// every RefreshInterval. The timer is kept in a field so Dispose can stop it.
        /// </summary>
        private void StartAutoRefresh()
        {
            _refreshTimer = new Timer(async _ =>
                {
                    // A failed refresh must not end the process; the next scheduled run tries
                    // again.
                    try { await RefreshAllCachesAsync(); }
                    catch { }
                }, 
                null, TimeSpan.Zero, _config.RefreshInterval);
        }

        /// <summary>
        /// Matches on the short CLR type name. Integer-like types and Boolean map to INTEGER,
        /// Decimal and floating types to REAL, byte arrays to BLOB, and DateTime, strings and any
        /// other type to TEXT. typeof(byte[]).Name is "Byte[]", which is why that arm is a literal.
        /// </summary>
        private static string MapToSqliteType(Type type)
        {
            return type.Name switch
            {
                nameof(Int32) or nameof(Int64) or nameof(Int16) or nameof(Byte) => "INTEGER",
                nameof(Decimal) or nameof(Double) or nameof(Single) => "REAL",
                nameof(Boolean) => "INTEGER",
                nameof(DateTime) => "TEXT",
                "Byte[]" => "BLOB",
                _ => "TEXT"
            };
        }

        /// <summary>
        /// Computes SHA-256 over the UTF-8 bytes of the query and Base64-encodes it, giving 44
        /// characters for 32 bytes. Keeping the first 12 characters makes a short fingerprint
        /// rather than the full digest.
        /// </summary>
        private static string ComputeQueryHash(string query)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(query));
            return Convert.ToBase64String(hashBytes)[..12]; // Take first 12 chars
        }

        public void Dispose()
        {
            _refreshTimer?.Dispose();
        }
    }

    /// <summary>
    /// Defaults: refresh at startup and hourly, treat data as fresh for four hours, start no
    /// background reload after live reads, and use the cache only when the connection reports
    /// SQLite.
    /// </summary>
    public class CacheConfiguration
    {
        public bool EnableAutoRefresh { get; set; } = true;
        public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan MaxCacheAge { get; set; } = TimeSpan.FromHours(4);
        /// <summary>
        /// When true, a live read of a configured table also starts a background reload of that
        /// table.
        /// </summary>
        public bool CacheOnRead { get; set; } = false;
        public bool PreferCacheWhenOnline { get; set; } = false;
        /// <summary>
        /// Each entry's TableName is the SQLite table name and the key for lookups and metadata;
        /// its CacheQuery supplies the rows.
        /// </summary>
        public List<TableCacheConfig> Tables { get; set; } = new();
    }

    public class TableCacheConfig
    {
        public string TableName { get; set; } = string.Empty;
        public string CacheQuery { get; set; } = string.Empty;
        public TimeSpan? CustomMaxAge { get; set; }
    }

    /// <summary>
    /// A snapshot built by GetCacheStatusAsync from one metadata row, or from no row at all.
    /// </summary>
    public class CacheStatus
    {
        public string TableName { get; set; } = string.Empty;
        public DateTime? LastCached { get; set; }
        public int RecordCount { get; set; }
        public bool IsStale { get; set; }
        public bool IsEmpty { get; set; }
        public bool HasError { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Precedence is Empty, then Error, then Stale, then Fresh. A failed refresh has a null
        /// LastCached and so is also stale, yet it reports "Error".
        /// </summary>
        public string Status => IsEmpty ? "Empty" : HasError ? "Error" : IsStale ? "Stale" : "Fresh";
    }
}
