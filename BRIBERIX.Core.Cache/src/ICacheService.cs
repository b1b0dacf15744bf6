/*
 * Cache contract: typed get by key, timed set (sync or async), invalidation and listing of cached
 * queries.
 */
namespace BRIBERIX.Core.Cache
{
    public interface ICacheService
    {
        T? Get<T>(string key);
        void Set<T>(string key, T value, TimeSpan expiration);
        Task SetAsync<T>(string key, T value, TimeSpan expiration);
        void Invalidate(string key);
        List<string> GetCachedQueries();
    }
}
