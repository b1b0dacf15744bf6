/*
 * Gives derived repositories one connection, which picks SQL Server or a local SQLite file when it
 * is built, plus a cache manager built from the same connection string and path. Reads go through
 * the cache-aware extension methods and come back as an in-memory table. A caller-supplied row
 * mapper turns that table into a list, and scalar reads take its first cell. Writes run directly
 * on the connection, bypassing the cache, while refresh and status calls go straight to the cache
 * manager. Disposing the repository disposes both the connection and the cache manager.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Cache.Sql
{
    /// <summary>
    /// Base class for repositories that need caching support
    /// </summary>
    public abstract class CachedRepositoryBase : IDisposable
    {
        protected readonly CustomConnection Connection;
        protected readonly CacheManager CacheManager;
        protected readonly ILogger Logger;

        /// <summary>
        /// Creating the connection probes the server synchronously, so construction can block for
        /// up to the connectivity timeout, and a null connection string throws
        /// ArgumentNullException there. The logger is reused for the cache manager only when it
        /// already is an ILogger&lt;CacheManager&gt;; otherwise a new Information-level logger
        /// factory supplies one.
        /// </summary>
        protected CachedRepositoryBase(
               string? azureConnectionString,
               string localCachePath,
               ILogger logger,
               CacheConfiguration? cacheConfig = null)
        {
            Connection = new CustomConnection(azureConnectionString, localCachePath, logger);
            CacheManager = new CacheManager(azureConnectionString, localCachePath, logger as ILogger<CacheManager>
                ?? LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Information))
                    .CreateLogger<CacheManager>(), cacheConfig);
            Logger = logger;
        }

        /// <summary>
        /// Execute a cached query and return strongly-typed results
        /// </summary>
        protected async Task<List<T>> ExecuteCachedQueryAsync<T>(
            string sql,
            string tableName,
            Func<IDataReader, T> mapFunc,
            params SqlParameter[] parameters)
        {
            // The reader runs over the DataTable returned by the cache path, so every row is
            // already in memory and mapFunc is called once per row, in table order.
            return await Connection.ExecuteReaderWithCacheAsync(
                sql,
                tableName,
                CacheManager,
                async reader =>
                {
                    var results = new List<T>();
                    while (reader.Read())
                    {
                        results.Add(mapFunc(reader));
                    }
                    return results;
                },
                parameters);
        }

        /// <summary>
        /// Execute a cached scalar query
        /// </summary>
        protected async Task<T?> ExecuteCachedScalarAsync<T>(
            string sql,
            string tableName,
            params SqlParameter[] parameters)
        {
            return await Connection.ExecuteScalarWithCacheAsync<T>(sql, tableName, CacheManager, parameters);
        }

        /// <summary>
        /// Execute a non-query command (INSERT, UPDATE, DELETE)
        /// </summary>
        protected async Task<int> ExecuteNonQueryAsync(string sql, params SqlParameter[] parameters)
        {
            // OpenAsync returns early when the underlying connection is already open, so repeated
            // calls from different methods reuse one open connection.
            await Connection.OpenAsync();
            using var command = Connection.CreateCommand();

            command.CommandText = sql;
            foreach (var param in parameters)
            {
                command.Parameters.Add(param);
            }

            var result = await command.ExecuteNonQueryAsync();

            Logger.LogDebug("Executed non-query: {Sql} (Rows affected: {RowsAffected}) using {ConnectionType}",
                sql, result, Connection.CurrentConnectionType);

            return result;
        }

        /// <summary>
        /// Force refresh cache for specific tables
        /// </summary>
        protected async Task RefreshCacheAsync(params string[] tableNames)
        {
            foreach (var tableName in tableNames)
            {
                await CacheManager.RefreshCacheForTableAsync(tableName);
            }
        }

        /// <summary>
        /// Get cache status for tables
        /// </summary>
        protected async Task<CacheStatus> GetCacheStatusAsync(string tableName)
        {
            return await CacheManager.GetCacheStatusAsync(tableName);
        }

        public virtual void Dispose()
        {
            Connection?.Dispose();
            CacheManager?.Dispose();
        }
    }
}
