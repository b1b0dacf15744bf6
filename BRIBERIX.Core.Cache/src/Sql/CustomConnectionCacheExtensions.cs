using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Cache.Sql
{
    /// <summary>
    /// Extension methods to easily use CustomConnection with CacheManager
    /// </summary>
    public static class CustomConnectionCacheExtensions
    {
        /// <summary>
        /// Process-wide registry; managers created here are never removed or disposed by this
        /// class.
        /// </summary>
        private static readonly Dictionary<string, CacheManager> _cacheManagers = new();
        private static readonly object _lock = new();

        /// <summary>
        /// Gets or creates a CacheManager for the current connection
        /// </summary>
        public static CacheManager GetCacheManager(this CustomConnection connection,
            string azureConnectionString,
            ILogger<CacheManager> logger,
            CacheConfiguration? config = null)
        {
            // One manager per server connection string and database name, so two connections to
            // the same database share a cache.
            var key = azureConnectionString + "_" + connection.Database;
            lock (_lock)
            {
                if (!_cacheManagers.ContainsKey(key))
                {
                    // The SQLite cache lives under the system temp folder, named after the
                    // database and a hash of the server's name, which leaves out the credentials.
                    var serverHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(new SqlConnectionStringBuilder(azureConnectionString).DataSource)));
                    var sqlitePath = Path.Combine(Path.GetTempPath(), "BRIBERIX.Cache", connection.Database + "_" + serverHash + "_cache.db");
                    _cacheManagers[key] = new CacheManager(azureConnectionString, sqlitePath, logger, config);
                }

                return _cacheManagers[key];
            }
        }

        /// <summary>
        /// Execute a query with caching support
        /// </summary>
        public static async Task<DataTable> ExecuteQueryWithCacheAsync(
            this CustomConnection connection,
            string sql,
            string tableName,
            CacheManager cacheManager,
            params SqlParameter[] parameters)
        {
            // Opens before delegating because the cache manager receives the connection and is
            // expected to use it directly.
            await connection.OpenAsync();

            // Use cache manager to execute query
            return await cacheManager.ExecuteQueryAsync(sql, connection, tableName, parameters);
        }

        /// <summary>
        /// Execute a query and return results as DataReader with caching
        /// </summary>
        public static async Task<T> ExecuteReaderWithCacheAsync<T>(
            this CustomConnection connection,
            string sql,
            string tableName,
            CacheManager cacheManager,
            Func<IDataReader, Task<T>> readerFunc,
            params SqlParameter[] parameters)
        {
            // The whole result is loaded into a DataTable first, so the reader passed on is
            // in-memory and independent of the connection.
            var dataTable = await connection.ExecuteQueryWithCacheAsync(sql, tableName, cacheManager, parameters);

            using var reader = dataTable.CreateDataReader();
            return await readerFunc(reader);
        }

        /// <summary>
        /// Execute a scalar query with caching
        /// </summary>
        public static async Task<T?> ExecuteScalarWithCacheAsync<T>(
            this CustomConnection connection,
            string sql,
            string tableName,
            CacheManager cacheManager,
            params SqlParameter[] parameters)
        {
            // Only the first column of the first row is used; an empty result or DBNull gives
            // default(T).
            var dataTable = await connection.ExecuteQueryWithCacheAsync(sql, tableName, cacheManager, parameters);

            if (dataTable.Rows.Count > 0 && dataTable.Columns.Count > 0)
            {
                var value = dataTable.Rows[0][0];
                if (value == DBNull.Value) return default(T);
                // Convert.ChangeType throws for types that are not IConvertible-compatible with
                // the stored value; nullable T converts to its underlying type.
                return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
            }

            return default(T);
        }

        /// <summary>
        /// Check if cache should be used for this connection
        /// </summary>
        public static async Task<bool> ShouldUseCacheAsync(
            this CustomConnection connection,
            string tableName,
            CacheManager cacheManager)
        {
            await connection.OpenAsync();
            return await cacheManager.ShouldUseCacheAsync(tableName, connection);
        }

        /// <summary>
        /// Get cache status for a table
        /// </summary>
        public static async Task<CacheStatus> GetCacheStatusAsync(
            this CustomConnection connection,
            string tableName,
            CacheManager cacheManager)
        {
            return await cacheManager.GetCacheStatusAsync(tableName);
        }
    }
}
