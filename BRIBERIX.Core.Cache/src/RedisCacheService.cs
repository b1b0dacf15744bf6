/*
 * Stores values as Newtonsoft JSON strings in Redis under a key prefix and lets the server expire
 * them. The constructor rethrows its failures. Every other operation catches its own exceptions,
 * logs them and returns default, an empty list or nothing. A Redis outage therefore shows up as
 * cache misses and silently failed writes.
 */
using Newtonsoft.Json;
using StackExchange.Redis;
using static BRIBERIX.Core.Helper.Logging.LoggingHelper<BRIBERIX.Core.Cache.RedisCacheService>;

namespace BRIBERIX.Core.Cache
{
    public class RedisCacheService : ICacheService, IDisposable
    {
        private readonly IDatabase _database;
        private readonly IConnectionMultiplexer _redis;
        /// <summary>
        /// Prepended to every key, so with the default prefix the key "orders" is stored as
        /// "briberix:orders"; GetCachedQueries strips it again.
        /// </summary>
        private readonly string _keyPrefix;

        public RedisCacheService(string connectionString, string keyPrefix = "briberix:")
        {
            try
            {
                // A connection failure here is logged and rethrown, so construction fails rather
                // than producing an instance without a connection.
                _redis = ConnectionMultiplexer.Connect(connectionString);
                _database = _redis.GetDatabase();
                _keyPrefix = keyPrefix;

                LogInformation($"Redis cache service initialized with prefix: {_keyPrefix}", false);
            }
            catch (Exception ex)
            {
                LogError($"Failed to initialize Redis cache: {ex.Message}");
                throw;
            }
        }

        public T Get<T>(string key)
        {
            try
            {
                var redisKey = _keyPrefix + key;
                var value = _database.StringGet(redisKey);

                if (!value.HasValue)
                {
                    return default(T);
                }

                // A value that does not deserialize to T throws, and the catch turns that into a
                // logged default.
                return JsonConvert.DeserializeObject<T>(value);
            }
            catch (Exception ex)
            {
                LogError($"Error getting cache key {key}: {ex.Message}");
                return default(T);
            }
        }

        public void Set<T>(string key, T value, TimeSpan expiration)
        {
            try
            {
                var redisKey = _keyPrefix + key;
                var serializedValue = JsonConvert.SerializeObject(value);

                // The expiration becomes the key's TTL, so Redis removes the key itself; StringSet
                // replaces any existing value.
                _database.StringSet(redisKey, serializedValue, expiration);
                LogInformation($"Cache set: {key} (expires in {expiration.TotalMinutes:F1}m)", false);
            }
            catch (Exception ex)
            {
                LogError($"Error setting cache key {key}: {ex.Message}");
            }
        }

        public async Task SetAsync<T>(string key, T value, TimeSpan expiration)
        {
            try
            {
                var redisKey = _keyPrefix + key;
                var serializedValue = JsonConvert.SerializeObject(value);

                // Awaits the Redis round trip without blocking a thread; errors are logged and the
                // returned task still completes normally.
                await _database.StringSetAsync(redisKey, serializedValue, expiration);
                LogInformation($"Cache set async: {key} (expires in {expiration.TotalMinutes:F1}m)", false);
            }
            catch (Exception ex)
            {
                LogError($"Error setting cache key async {key}: {ex.Message}");
            }
        }

        public void Invalidate(string key)
        {
            try
            {
                var redisKey = _keyPrefix + key;
                // Deleting a key that does not exist is not an error in Redis, so invalidating an
                // unknown key only logs.
                _database.KeyDelete(redisKey);
                LogInformation($"Cache invalidated: {key}", false);
            }
            catch (Exception ex)
            {
                LogError($"Error invalidating cache key {key}: {ex.Message}");
            }
        }

        public List<string> GetCachedQueries()
        {
            try
            {
                // Only the first endpoint's server is queried, so with several endpoints the list
                // holds just the keys that server returns.
                var server = _redis.GetServer(_redis.GetEndPoints()[0]);
                // The prefix is matched as a glob pattern, and the key sequence is fetched lazily
                // as the loop below enumerates it.
                var keys = server.Keys(pattern: _keyPrefix + "*");
                var queryKeys = new List<string>();

                foreach (var key in keys)
                {
                    // Cutting off the prefix gives back the keys as they were passed to Set.
                    queryKeys.Add(key.ToString().Substring(_keyPrefix.Length));
                }

                return queryKeys;
            }
            catch (Exception ex)
            {
                LogError($"Error getting cached queries: {ex.Message}");
                return new List<string>();
            }
        }

        public void Dispose()
        {
            _redis?.Dispose();
        }
    }
}
