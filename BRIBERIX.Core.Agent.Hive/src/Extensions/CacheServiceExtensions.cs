using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Agent.Hive.Utilities;
using System.Threading;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Hive.Extensions;

/// <summary>
/// Extension methods for ICacheService to provide hive-specific cache operations
/// </summary>
public static class CacheServiceExtensions
{
    /// <summary>
    /// Gets all hive IDs from cache
    /// </summary>
    /// <param name="cacheService">Cache service</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of hive IDs</returns>
    public static async Task<List<string>> GetAllHiveIdsAsync(this ICacheService cacheService, CancellationToken cancellationToken = default)
    {
        return await CacheUtilities.GetAllHiveIdsAsync(cacheService, cancellationToken);
    }

    /// <summary>
    /// Gets all agent hashes from cache
    /// </summary>
    /// <param name="cacheService">Cache service</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of agent hashes</returns>
    public static async Task<List<string>> GetAllAgentHashesAsync(this ICacheService cacheService, CancellationToken cancellationToken = default)
    {
        return await CacheUtilities.GetAllAgentHashesAsync(cacheService, cancellationToken);
    }

    /// <summary>
    /// Gets cache keys with specific pattern
    /// </summary>
    /// <param name="cacheService">Cache service</param>
    /// <param name="pattern">Search pattern</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of matching keys</returns>
    public static async Task<List<string>> GetCacheKeysWithPatternAsync(this ICacheService cacheService, string pattern, CancellationToken cancellationToken = default)
    {
        return await CacheUtilities.GetCacheKeysWithPatternAsync(cacheService, pattern, cancellationToken);
    }

    /// <summary>
    /// Checks if a key exists in cache
    /// </summary>
    /// <param name="cacheService">Cache service</param>
    /// <param name="key">Cache key to check</param>
    /// <returns>True if key exists</returns>
    public static bool CacheKeyExists(this ICacheService cacheService, string key)
    {
        return CacheUtilities.CacheKeyExists(cacheService, key);
    }

    /// <summary>
    /// Gets all hive-related cache keys organized by hive
    /// </summary>
    /// <param name="cacheService">Cache service</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary of hive ID to cache keys</returns>
    public static async Task<Dictionary<string, List<string>>> GetAllHiveCacheKeysAsync(this ICacheService cacheService, CancellationToken cancellationToken = default)
    {
        return await CacheUtilities.GetAllHiveCacheKeysAsync(cacheService, cancellationToken);
    }

    /// <summary>
    /// Clears all hive-related cache entries
    /// </summary>
    /// <param name="cacheService">Cache service</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of cache entries cleared</returns>
    public static async Task<int> ClearHiveCacheAsync(this ICacheService cacheService, CancellationToken cancellationToken = default)
    {
        return await CacheUtilities.ClearHiveCacheAsync(cacheService, cancellationToken);
    }

    /// <summary>
    /// Get hive data from cache
    /// </summary>
    /// <typeparam name="T">Type of hive data</typeparam>
    /// <param name="cacheService">Cache service</param>
    /// <param name="hiveId">Hive ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Cached hive data or null</returns>
    public static Task<T?> GetHiveDataAsync<T>(this ICacheService cacheService, string hiveId, CancellationToken cancellationToken = default) where T : class
    {
        // None of these lookups is async, so the task is already completed. The cancellation token
        // is never used.
        try
        {
            // Keys are tried from most to least specific, and the first non-null hit wins. For
            // hive "h1" the order is hive_info_h1, hive_h1, hive_data_h1, h1.
            var cacheKey = $"hive_info_{hiveId}";
            var result = cacheService.Get<T>(cacheKey);
            if (result != null)
            {
                return Task.FromResult<T?>(result);
            }

            // The last fallback is the bare hiveId, which can match an unrelated entry stored
            // under the same string.
            var alternativeKeys = new[] { $"hive_{hiveId}", $"hive_data_{hiveId}", hiveId };
            foreach (var key in alternativeKeys)
            {
                result = cacheService.Get<T>(key);
                if (result != null)
                {
                    return Task.FromResult<T?>(result);
                }
            }
            return Task.FromResult<T?>(null);
        }
        catch (Exception)
        {
            // A cache exception is reported as a miss and cannot be told apart from a missing key.
            return Task.FromResult<T?>(null);
        }
    }

    /// <summary>
    /// Get agent data from cache
    /// </summary>
    /// <typeparam name="T">Type of agent data</typeparam>
    /// <param name="cacheService">Cache service</param>
    /// <param name="agentHash">Agent hash</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Cached agent data or null</returns>
    public static Task<T?> GetAgentDataAsync<T>(this ICacheService cacheService, string agentHash, CancellationToken cancellationToken = default) where T : class
    {
        try
        {
            // Lookup order for agent "a1" is agent_info_a1, agent_a1, agent_data_a1, a1. The first
            // non-null hit wins.
            var cacheKey = $"agent_info_{agentHash}";
            var result = cacheService.Get<T>(cacheKey);
            if (result != null)
            {
                return Task.FromResult<T?>(result);
            }

            var alternativeKeys = new[] { $"agent_{agentHash}", $"agent_data_{agentHash}", agentHash };
            foreach (var key in alternativeKeys)
            {
                result = cacheService.Get<T>(key);
                if (result != null)
                {
                    return Task.FromResult<T?>(result);
                }
            }
            return Task.FromResult<T?>(null);
        }
        catch (Exception)
        {
            return Task.FromResult<T?>(null);
        }
    }

    /// <summary>
    /// Get queen data from cache
    /// </summary>
    /// <param name="cacheService">Cache service</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Cached queen data or null</returns>
    public static Task<Dictionary<string, object>?> GetQueenDataAsync(this ICacheService cacheService, CancellationToken cancellationToken = default)
    {
        try
        {
            // These are global keys with no agent or hive suffix, so all callers share whichever
            // entry is found first.
            var keys = new[] { "queen_bee_data", "queen_data", "current_queen", "hive_queen" };
            foreach (var key in keys)
            {
                var result = cacheService.Get<Dictionary<string, object>>(key);
                if (result != null)
                {
                    return Task.FromResult<Dictionary<string, object>?>(result);
                }
            }
            return Task.FromResult<Dictionary<string, object>?>(null);
        }
        catch (Exception)
        {
            return Task.FromResult<Dictionary<string, object>?>(null);
        }
    }

    /// <summary>
    /// Check if current agent is queen
    /// </summary>
    /// <param name="cacheService">Cache service</param>
    /// <param name="currentAgentHash">Current agent hash</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if current agent is queen</returns>
    public static async Task<bool> IsCurrentAgentQueenAsync(this ICacheService cacheService, string currentAgentHash, CancellationToken cancellationToken = default)
    {
        try
        {
            var queenData = await cacheService.GetQueenDataAsync(cancellationToken);
            if (queenData == null) return false;

            // An explicit boolean "am_i_queen" takes priority; when it is present, "current_queen"
            // is never looked at.
            if (queenData.TryGetValue("am_i_queen", out var amIQueenObj) && amIQueenObj is bool amIQueen)
            {
                return amIQueen;
            }

            if (queenData.TryGetValue("current_queen", out var currentQueenObj))
            {
                var currentQueen = currentQueenObj?.ToString();
                // The hash match ignores case, so hashes that differ only in letter case count as
                // the same queen.
                return !string.IsNullOrEmpty(currentQueen) && 
                       currentQueen.Equals(currentAgentHash, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
