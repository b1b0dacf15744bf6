using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using System.IO;

namespace BRIBERIX.Core.Cache
{
    /// <summary>
    /// Provides caching services using SQLite database.
    /// </summary>
    public class SqliteCacheService : ICacheService
    {
        private readonly string _localDbPath;
        private readonly string _localConnectionString;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqliteCacheService"/> class with the default database path.
        /// </summary>
        public SqliteCacheService()
        {
            _localDbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIBERIX.Core.Cache\\cache.db");
            Directory.CreateDirectory(Path.GetDirectoryName(_localDbPath)!);
            _localConnectionString = $"Data Source={_localDbPath};";
            InitializeLocalDatabase();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqliteCacheService"/> class with the specified database path.
        /// </summary>
        /// <param name="databaseFilePath">The file path for the SQLite database. If null or empty, uses the default path.</param>
        public SqliteCacheService(string? databaseFilePath = null)
        {
            _localDbPath = string.IsNullOrEmpty(databaseFilePath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIBERIX.Core.Cache\\cache.db")
                : databaseFilePath;
            if (string.IsNullOrEmpty(databaseFilePath))
                Directory.CreateDirectory(Path.GetDirectoryName(_localDbPath)!);
            _localConnectionString = $"Data Source={_localDbPath};";
            InitializeLocalDatabase();
        }

        private void InitializeLocalDatabase()
        {
            // Selects the bundled e_sqlite3 native library before any connection is opened.
            raw.SetProvider(new SQLite3Provider_e_sqlite3());

            using (var connection = new SqliteConnection(_localConnectionString))
            {
                connection.Open();

                // CREATE TABLE IF NOT EXISTS lets every construction run this without harm when
                // the table already exists.
                var createTableQuery = @"
                    CREATE TABLE IF NOT EXISTS Cache (
                        CacheKey TEXT PRIMARY KEY,
                        CacheValue TEXT,
                        ExpirationTime DATETIME
                    )";

                using (var command = new SqliteCommand(createTableQuery, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Retrieves a cached item by key.
        /// </summary>
        /// <typeparam name="T">The type of the cached item.</typeparam>
        /// <param name="key">The cache key to retrieve.</param>
        /// <returns>The cached item if found and not expired; otherwise, default.</returns>
        public T? Get<T>(string key)
        {
            string cacheValue;
            DateTime expirationTime;
            bool expired = false;

            using (var connection = new SqliteConnection(_localConnectionString))
            {
                connection.Open();

                var selectQuery = "SELECT CacheValue, ExpirationTime FROM Cache WHERE CacheKey = @key";
                using (var command = new SqliteCommand(selectQuery, connection))
                {
                    command.Parameters.AddWithValue("@key", key);
                    using (var reader = command.ExecuteReader())
                    {
                        // A missing key and an expired entry both end with default being returned.
                        if (reader.Read())
                        {
                            expirationTime = reader.GetDateTime(1);
                            // Expiry is compared in local time, matching the DateTime.Now values
                            // written by Set.
                            if (expirationTime > DateTime.Now)
                            {
                                cacheValue = reader.GetString(0);
                                // Returning here closes the reader and connection through the
                                // using blocks before any later work.
                                return JsonSerializer.Deserialize<T?>(cacheValue);
                            }
                            else
                            {
                                expired = true;
                            }
                        }
                    }
                }
            }

            // The expired row is deleted only after the reader and connection are closed, so the
            // delete runs on its own connection.
            if (expired)
            {
                Invalidate(key);
            }

            // For a nullable value type such as int? this is null, which lets callers tell "not
            // cached" apart from a stored zero.
            return default;
        }

        /// <summary>
        /// Sets a value in the cache with a specified expiration time.
        /// </summary>
        /// <typeparam name="T">The type of the value to cache.</typeparam>
        /// <param name="key">The cache key.</param>
        /// <param name="value">The value to cache.</param>
        /// <param name="expiration">The time span after which the cache entry expires.</param>
        public void Set<T>(string key, T value, TimeSpan expiration)
        {
            var serializedValue = JsonSerializer.Serialize(value);
            var expirationTimeValue = DateTime.Now.Add(expiration);

            using var connection = new SqliteConnection(_localConnectionString);
            connection.Open();

            // Upsert: an existing key has its value and expiry replaced, so writing the same key
            // again refreshes the lifetime rather than failing on the primary key.
            var insertOrUpdateQuery = @"
                    INSERT INTO Cache (CacheKey, CacheValue, ExpirationTime)
                    VALUES (@key, @value, @expirationTime)
                    ON CONFLICT(CacheKey) DO UPDATE SET 
                    CacheValue = @value,
                    ExpirationTime = @expirationTime";

            using var command = new SqliteCommand(insertOrUpdateQuery, connection);
            command.Parameters.AddWithValue("@key", key);
            command.Parameters.AddWithValue("@value", serializedValue);
            command.Parameters.AddWithValue("@expirationTime", expirationTimeValue);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Asynchronously sets a value in the cache with a specified expiration time.
        /// </summary>
        /// <typeparam name="T">The type of the value to cache.</typeparam>
        /// <param name="key">The cache key.</param>
        /// <param name="value">The value to cache.</param>
        /// <param name="expiration">The time span after which the cache entry expires.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task SetAsync<T>(string key, T value, TimeSpan expiration)
        {
            // Runs the synchronous Set on a thread-pool thread; the SQLite work itself is not
            // asynchronous.
            await Task.Run(() => Set(key, value, expiration));
        }

        /// <summary>
        /// Invalidates a cache entry by key.
        /// </summary>
        /// <param name="key">The cache key to invalidate.</param>
        public void Invalidate(string key)
        {
            using (var connection = new SqliteConnection(_localConnectionString))
            {
                connection.Open();

                var deleteQuery = "DELETE FROM Cache WHERE CacheKey = @key";
                using (var command = new SqliteCommand(deleteQuery, connection))
                {
                    command.Parameters.AddWithValue("@key", key);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Retrieves a list of cached query keys.
        /// </summary>
        /// <returns>A list of cached query keys.</returns>
        public List<string> GetCachedQueries()
        {
            var cachedQueries = new List<string>();

            using (var connection = new SqliteConnection(_localConnectionString))
            {
                connection.Open();

                var selectQuery = "SELECT CacheKey FROM Cache";
                using (var command = new SqliteCommand(selectQuery, connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A null key is returned as an empty string, so the list never
                            // contains null.
                            cachedQueries.Add(reader["CacheKey"].ToString() ?? string.Empty);
                        }
                    }
                }
            }

            return cachedQueries;
        }
    }
}
