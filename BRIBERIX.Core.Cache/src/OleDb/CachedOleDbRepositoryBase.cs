using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Cache.OleDb
{
    /// <summary>
    /// Base for repositories whose reads go through the local cache and whose writes clear it; both
    /// dependencies are required and fixed at construction.
    /// </summary>
    public abstract class CachedOleDbRepositoryBase
    {
        protected readonly CustomOleDbConnection Connection;
        protected readonly OleDbCacheManager CacheManager;

        protected CachedOleDbRepositoryBase(CustomOleDbConnection connection, OleDbCacheManager cacheManager)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            CacheManager = cacheManager ?? throw new ArgumentNullException(nameof(cacheManager));
        }

        // Helper method for common caching patterns
        protected async Task<List<T>> ExecuteCachedQueryAsync<T>(string sql, string tableName, Func<IDataReader, T> mapFunc, OleDbParameter[] parameters = null)
        {
            // The mapper runs synchronously over the whole reader, so every row is materialised
            // before the reader is disposed by the caller.
            return await Connection.ExecuteReaderWithCacheAsync(sql, tableName, CacheManager, reader =>
            {
                var results = new List<T>();
                while (reader.Read())
                {
                    results.Add(mapFunc(reader));
                }
                return Task.FromResult(results);
            }, parameters);
        }

        // Helper method for scalar queries with caching
        protected async Task<T> ExecuteCachedScalarAsync<T>(string sql, string tableName, OleDbParameter[] parameters = null)
        {
            var result = await Connection.ExecuteScalarWithCacheAsync(sql, tableName, CacheManager, parameters);
            // Both null (no row) and DBNull (a SQL NULL) become default(T), so a missing count
            // reads as 0 rather than throwing.
            if (result == null || result == DBNull.Value)
                return default(T);
            
            // Convert.ChangeType bridges provider types, e.g. an Int64 or decimal COUNT into int;
            // it throws if the value does not fit T. A nullable T converts to its underlying type.
            return (T)Convert.ChangeType(result, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        // Helper method for non-query operations with cache clearing
        protected async Task<int> ExecuteNonQueryWithCacheAsync(string sql, string tableName, OleDbParameter[] parameters = null)
        {
            // Writes always go to the source; clearing the cache is left to the extension method.
            return await Connection.ExecuteNonQueryWithCacheAsync(sql, tableName, CacheManager, parameters);
        }

        // Helper method for getting DataTable with caching
        protected async Task<DataTable> GetCachedDataTableAsync(string sql, string tableName, OleDbParameter[] parameters = null)
        {
            return await Connection.ExecuteDataTableWithCacheAsync(sql, tableName, CacheManager, parameters);
        }

        // Helper method for cache management
        protected async Task RefreshCacheAsync(string tableName)
        {
            await CacheManager.RefreshCacheForTableAsync(tableName);
        }

        protected async Task ClearCacheAsync(string tableName)
        {
            await CacheManager.ClearCacheAsync(tableName);
        }

        protected async Task<CacheStatus> GetCacheStatusAsync(string tableName)
        {
            return await CacheManager.GetCacheStatusAsync(tableName);
        }
    }
}
