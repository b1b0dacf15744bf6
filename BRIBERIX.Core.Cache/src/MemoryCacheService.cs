/*
 * Keeps entries in an in-process MemoryCache with expiration relative to when they are set. A
 * separate list mirrors the keys set through this service, and GetCachedQueries returns that list.
 */
using Microsoft.Extensions.Caching.Memory;

namespace BRIBERIX.Core.Cache;

public class MemoryCacheService : ICacheService
{
    private readonly MemoryCache _cache;
    /// <summary>
    /// A plain List guarded by locking on itself; Contains is a linear scan. Keys stay in the
    /// list after their entries expire.
    /// </summary>
    private readonly List<string> _cachedKeys;

    public MemoryCacheService()
    {
        _cache = new MemoryCache(new MemoryCacheOptions());
        _cachedKeys = new List<string>();
    }

    public T Get<T>(string key)
    {
        // TryGetValue<T> treats a stored value that is not a T as a miss, so asking for the wrong
        // type returns default.
        if (_cache.TryGetValue(key, out T? value))
        {
            return value;
        }
        return default(T);
    }
    public void Set<T>(string key, T value, TimeSpan expiration)
    {
        // The TimeSpan overload sets expiration relative to now; the key list is updated
        // afterwards, under its lock.
        _cache.Set(key, value, expiration);
        lock (_cachedKeys)
        {
            if (!_cachedKeys.Contains(key))
            {
                _cachedKeys.Add(key);
            }
        }
    }
    public string Get(string key)
    {
        if (_cache.TryGetValue(key, out string? value))
        {
            // Returns an empty string, never null, for a missing, null or non-string value.
            return value ?? string.Empty;
        }
        return string.Empty;
    }

    public void Set(string key, string value, TimeSpan expiration)
    {
        _cache.Set(key, value, expiration);
        lock (_cachedKeys)
        {
            if (!_cachedKeys.Contains(key))
            {
                _cachedKeys.Add(key);
            }
        }
    }
    public async Task SetAsync<T>(string key, T value, TimeSpan expiration)
    {
        await Task.Run(() => Set(key, value, expiration));
    }
    public void Invalidate(string key)
    {
        _cache.Remove(key);
        lock (_cachedKeys)
        {
            _cachedKeys.Remove(key);
        }
    }

    public List<string> GetCachedQueries()
    {
        // Returns the list instance itself, not a copy, including keys whose entries have expired.
        return _cachedKeys;
    }
}
