/*
 * Builds connections to an OleDb source that use a local SQLite file as an offline store, and runs
 * setup and syncing between the two. The constructor fixes both connection strings and creates one
 * synchronizer that all later calls share. Syncing first probes the source through a short-lived
 * connection and stops there if the source is unreachable. In bidirectional mode, local changes
 * are pushed to the source before source data is pulled back.
 */
using System;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Cache.OleDb
{
    public class OfflineCapableOleDbConnectionFactory
    {
        private readonly string _oleDbConnectionString;
        private readonly string _sqliteDbPath;
        private readonly SimpleOleDbSynchronizer _synchronizer;

        public OfflineCapableOleDbConnectionFactory(string oleDbConnectionString, string sqliteDbPath = null)
        {
            _oleDbConnectionString = oleDbConnectionString ?? throw new ArgumentNullException(nameof(oleDbConnectionString));
            // A null path falls back to a relative file name, so the cache file resolves against
            // the process's current working directory.
            _sqliteDbPath = sqliteDbPath ?? "offline_cache.db";
            
            // The synchronizer gets a full connection string, while connections created later
            // receive only the bare path.
            var sqliteConnectionString = $"Data Source={_sqliteDbPath};";
            _synchronizer = new SimpleOleDbSynchronizer(_oleDbConnectionString, sqliteConnectionString);
        }

        public CustomOleDbConnection CreateConnection(int connectivityTimeoutSeconds = 5)
        {
            return new CustomOleDbConnection(_oleDbConnectionString, _sqliteDbPath, connectivityTimeoutSeconds);
        }

        public async Task InitializeOfflineDatabaseAsync(string[] tableNames)
        {
            try
            {
                var result = await _synchronizer.InitializeSQLiteFromOleDbAsync(tableNames);
                // A failed result becomes an exception, which the catch below wraps again, so
                // callers find the result's message on the inner exception.
                if (!result.IsSuccess) throw new InvalidOperationException(result.ErrorMessage);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to initialize offline database", ex);
            }
        }

        public async Task<SimpleSyncResult> SynchronizeAsync(string[] tableNames, bool bidirectional = true)
        {
            try
            {
                // The probe always uses a five-second timeout, and the connection is disposed when
                // the method exits.
                using var testConnection = CreateConnection(5);
                var isOnline = await testConnection.TestConnectivityAsync();
                
                if (!isOnline)
                {
                    // An unreachable source returns a failure result instead of throwing, unlike
                    // other errors, which are wrapped below.
                    return new SimpleSyncResult 
                    { 
                        IsSuccess = false, 
                        ErrorMessage = "Cannot synchronize - no connectivity to OleDb source" 
                    };
                }

                if (bidirectional)
                {
                    // Local changes are pushed before the source is pulled, and the push's result
                    // is discarded, so callers see only the pull's result.
                    await _synchronizer.SyncFromLocalToOleDbAsync(tableNames);
                    return await _synchronizer.SyncFromOleDbToLocalAsync(tableNames);
                }
                else
                {
                    return await _synchronizer.SyncFromOleDbToLocalAsync(tableNames);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Synchronization failed", ex);
            }
        }

        public async Task<bool> TestSourceConnectivityAsync()
        {
            try
            {
                using var testConnection = CreateConnection(5);
                return await testConnection.TestConnectivityAsync();
            }
            catch
            {
                // Any exception, including one from creating the connection, is reported as
                // offline.
                return false;
            }
        }

        public string GetSQLiteDatabasePath()
        {
            return _sqliteDbPath;
        }
    }
}
