/*
 * Declares a keyed cache: typed reads, writes with an expiration, removal by key, and listing
 * cached queries.
 */
namespace BRIBERIX.Core.Cache
{
    public interface ICacheService
    {
        T Get<T>(string key);
        void Set<T>(string key, T value, TimeSpan expiration);
        Task SetAsync<T>(string key, T value, TimeSpan expiration);
        void Invalidate(string key);
        List<string> GetCachedQueries();
    }
}
