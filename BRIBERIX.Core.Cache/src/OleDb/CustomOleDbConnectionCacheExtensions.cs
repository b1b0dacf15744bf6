/*
 * Extension methods on CustomOleDbConnection that send each read either to the OleDbCacheManager
 * or to the live source, depending on what ShouldUseCacheAsync reports for the table. Reads served
 * from the source start a background refresh of that table's cache. Writes always go to the source
 * and start a background clear of the table's cache when rows were affected. Reader-based queries
 * hand an IDataReader to a caller-supplied delegate, and the two private helpers at the end hold
 * the cache and source paths for that case.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Cache.OleDb
{
    public static class CustomOleDbConnectionCacheExtensions
    {
        /// <summary>
        /// The processReader delegate must consume the reader fully before its task completes,
        /// because on both paths the reader is disposed as soon as that task returns.
        /// </summary>
        public static async Task<T> ExecuteReaderWithCacheAsync<T>(this CustomOleDbConnection connection, 
            string sql, 
            string tableName, 
            OleDbCacheManager cacheManager, 
            Func<IDataReader, Task<T>> processReader, 
            OleDbParameter[] parameters = null)
        {
            var shouldUseCache = await cacheManager.ShouldUseCacheAsync(tableName, connection);
            
            if (shouldUseCache)
            {
                return await ExecuteFromCacheAsync(sql, cacheManager, processReader, parameters);
            }
            else
            {
                var result = await ExecuteFromSourceAsync(connection, sql, processReader, parameters);
                
                if (cacheManager != null)
                {
                    // The refresh runs on the thread pool and is not awaited, so the caller gets
                    // its result without waiting and a failure of the refresh does not reach the
                    // caller.
                    _ = Task.Run(() => cacheManager.RefreshCacheForTableAsync(tableName));
                }
                
                return result;
            }
        }

        public static async Task<object> ExecuteScalarWithCacheAsync(this CustomOleDbConnection connection, 
            string sql, 
            string tableName, 
            OleDbCacheManager cacheManager, 
            OleDbParameter[] parameters = null)
        {
            var shouldUseCache = await cacheManager.ShouldUseCacheAsync(tableName, connection);
            
            if (shouldUseCache)
            {
                using (var dataTable = await cacheManager.ExecuteQueryAsync(sql, connection, tableName, parameters))
                {
                    // Scalar semantics on the cached table: the first column of the first row, or
                    // null when the cached query returns no rows; the table is disposed only after
                    // the value has been read out.
                    return dataTable.Rows.Count > 0 ? dataTable.Rows[0][0] : null;
                }
            }
            else
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                
                // Parameters are added in array order, and OleDb binds them by position to the ?
                // markers in the SQL, so their names do not matter but their order does.
                if (parameters != null)
                {
                    foreach (var param in parameters)
                    {
                        command.Parameters.Add(param);
                    }
                }
                
                var result = await command.ExecuteScalarAsync();
                
                if (cacheManager != null)
                {
                    _ = Task.Run(() => cacheManager.RefreshCacheForTableAsync(tableName));
                }
                
                return result;
            }
        }

        public static async Task<int> ExecuteNonQueryWithCacheAsync(this CustomOleDbConnection connection, 
            string sql, 
            string tableName, 
            OleDbCacheManager cacheManager, 
            OleDbParameter[] parameters = null)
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
            
            var result = await command.ExecuteNonQueryAsync();
            
            // A write that affects no rows, such as an update matching nothing, leaves the cache
            // untouched; otherwise the table's cache is cleared in the background rather than
            // refreshed.
            if (cacheManager != null && result > 0)
            {
                _ = Task.Run(() => cacheManager.ClearCacheAsync(tableName));
            }
            
            return result;
        }

        public static async Task<DataTable> ExecuteDataTableWithCacheAsync(this CustomOleDbConnection connection, 
            string sql, 
            string tableName, 
            OleDbCacheManager cacheManager, 
            OleDbParameter[] parameters = null)
        {
            var shouldUseCache = await cacheManager.ShouldUseCacheAsync(tableName, connection);
            
            if (shouldUseCache)
            {
                // The cached DataTable is returned without being disposed, so the caller owns it.
                return await cacheManager.ExecuteQueryAsync(sql, connection, tableName, parameters);
            }
            else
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
                // Load reads the whole result into the table before the reader's using declaration
                // disposes it at the end of the method, so the returned table does not depend on
                // the open reader.
                dataTable.Load(reader);
                
                if (cacheManager != null)
                {
                    _ = Task.Run(() => cacheManager.RefreshCacheForTableAsync(tableName));
                }
                
                return dataTable;
            }
        }

        private static async Task<T> ExecuteFromCacheAsync<T>(string sql, OleDbCacheManager cacheManager, Func<IDataReader, Task<T>> processReader, OleDbParameter[] parameters)
        {
            using var dataTable = await cacheManager.ExecuteQueryAsync(sql, null, "cache", parameters);
            // The cached rows are exposed through a DataTableReader so processReader can use the
            // same IDataReader code as on the source path; table and reader are both disposed
            // after processReader completes.
            using var reader = dataTable.CreateDataReader();
            return await processReader(reader);
        }

        private static async Task<T> ExecuteFromSourceAsync<T>(CustomOleDbConnection connection, string sql, Func<IDataReader, Task<T>> processReader, OleDbParameter[] parameters)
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
            return await processReader(reader);
        }
    }
}
