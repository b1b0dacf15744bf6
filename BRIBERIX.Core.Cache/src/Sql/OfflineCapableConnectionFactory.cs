/*
 * Hands out CustomConnection instances built from a server connection string and a local SQLite
 * file path, and drives a SimpleSynchronizer that copies tables between the two stores. The
 * constructor builds the synchronizer once from both connection strings.
 * InitializeOfflineDatabaseAsync seeds the local file. SynchronizeAsync first probes the server
 * through a five-second connection and only then syncs. Failures are logged and rethrown, except
 * in the connectivity probe, which reports false.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BRIBERIX.Core.Cache.Sql
{
    public class OfflineCapableConnectionFactory
    {
        private readonly ILogger? _logger;
        private readonly string _azureConnectionString;
        private readonly string _sqliteDbPath;
        private readonly SimpleSynchronizer _synchronizer;

        public OfflineCapableConnectionFactory(string azureConnectionString, string? sqliteDbPath = null, ILogger? logger = null)
        {
            _azureConnectionString = azureConnectionString ?? throw new ArgumentNullException(nameof(azureConnectionString));
            // With no path given, the relative name "offline_cache.db" resolves against the
            // process working directory.
            _sqliteDbPath = sqliteDbPath ?? "offline_cache.db";
            _logger = logger;

            // The synchronizer gets a full SQLite connection string, while CustomConnection is
            // given the bare path.
            var sqliteConnectionString = $"Data Source={_sqliteDbPath};";
            _synchronizer = new SimpleSynchronizer(_azureConnectionString, sqliteConnectionString, _logger);
        }

        /// <summary>
        /// Creates a connection that chooses the server or the offline database
        /// </summary>
        public CustomConnection CreateConnection(int connectivityTimeoutSeconds = 5)
        {
            // Each call returns a new connection that the caller must dispose; the timeout bounds
            // its connectivity test.
            return new CustomConnection(_azureConnectionString, _sqliteDbPath, _logger, connectivityTimeoutSeconds);
        }

        /// <summary>
        /// Creates the offline database from the server tables
        /// </summary>
        public async Task InitializeOfflineDatabaseAsync(string[] tableNames)
        {
            if (_synchronizer == null)
                throw new InvalidOperationException("Synchronizer not initialized");

            _logger?.LogInformation("Initializing offline database...");

            try
            {
                var result = await _synchronizer.InitializeSQLiteFromServerAsync(tableNames);
                // A failed result becomes an exception so that the catch below logs it and it
                // reaches the caller.
                if (!result.IsSuccess) throw new InvalidOperationException(result.ErrorMessage);
                _logger?.LogInformation("Offline database initialization completed");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to initialize offline database");
                throw;
            }
        }

        /// <summary>
        /// Synchronizes the offline database with the server when it is reachable
        /// </summary>
        public async Task<SimpleSyncResult?> SynchronizeAsync(string[] tableNames, bool bidirectional = true)
        {
            if (_synchronizer == null)
                return null;

            try
            {
                using var testConnection = CreateConnection(5);
                bool isOnline = await testConnection.TestConnectivityAsync();

                // An unreachable server yields null rather than an exception, so callers must read
                // null as "sync skipped".
                if (!isOnline)
                {
                    _logger?.LogWarning("Cannot synchronize - no connectivity to SQL Server");
                    return null;
                }

                if (bidirectional)
                {
                    // Local changes are pushed before the pull, so they reach the server before
                    // server data overwrites the local tables; only the pull's result is returned.
                    await _synchronizer.SyncFromLocalToServerAsync(tableNames);
                    return await _synchronizer.SyncFromServerToLocalAsync(tableNames);
                }

                return await _synchronizer.SyncFromServerToLocalAsync(tableNames);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Synchronization failed");
                throw;
            }
        }

        /// <summary>
        /// Tests whether the server can be reached
        /// </summary>
        public async Task<bool> TestServerConnectivityAsync()
        {
            try
            {
                using var testConnection = CreateConnection(5);
                return await testConnection.TestConnectivityAsync();
            }
            catch
            {
                // Any exception, including one thrown while creating the connection, is reported
                // as "unreachable".
                return false;
            }
        }

        public string GetSQLiteDatabasePath()
        {
            return _sqliteDbPath;
        }
    }
}
