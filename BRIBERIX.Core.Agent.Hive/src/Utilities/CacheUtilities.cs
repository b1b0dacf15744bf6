/*
 * Gathers hive IDs, agent hashes and cache keys from an ICacheService by combining a few fixed
 * keys with wildcard scans over the key space, and can clear the hive-related keys it finds.
 * GetCacheKeysWithPatternAsync is the base of the chain: agent hashes build on it, hive IDs build
 * on agent hashes, and the clearing routine builds on the categorized key listing. Agent records
 * can come back as dictionaries, JsonElements or typed objects, so one private helper reads a
 * named property from any of these. The listing and clearing methods catch their own exceptions,
 * write them to the debug output and return whatever they had gathered up to that point.
 */
using BRIBERIX.Core.Cache;

namespace BRIBERIX.Core.Agent.Hive.Utilities;

/// <summary>
/// Utility methods for cache operations across the Hive Agent
/// </summary>
public static class CacheUtilities
{
    /// <summary>
    /// Get all known hive IDs from cache
    /// </summary>
    public static async Task<List<string>> GetAllHiveIdsAsync(ICacheService cacheService, CancellationToken cancellationToken = default)
    {
        // Sources are read in a fixed order: the current hive status, then each agent's info
        // record, then hive_info_ keys. Each source adds only IDs not already present, so the list
        // keeps first-seen order.
        var hiveIds = new List<string>();

        // If anything throws partway through, the IDs collected so far are returned and the
        // machine-name default below is skipped, so the result can be empty.
        try
        {
            // Check for current hive status
            var currentHiveStatus = cacheService.Get<Dictionary<string, object?>>("hive_status_current");
            if (currentHiveStatus != null &&
                currentHiveStatus.TryGetValue("hive_id", out var hiveIdObj))
            {
                // The stored value is an object, so it is turned into text with ToString; a null
                // value yields no ID.
                var hiveId = hiveIdObj?.ToString();
                if (!string.IsNullOrEmpty(hiveId) && !hiveIds.Contains(hiveId))
                {
                    hiveIds.Add(hiveId);
                }
            }

            // Check for agent information that might contain hive ID
            var agentHashes = await GetAllAgentHashesAsync(cacheService, cancellationToken);
            foreach (var agentHash in agentHashes)
            {
                // Only a non-null record is inspected, and a record that fails to read is skipped
                // by the empty catch so the other agents are still checked.
                var agentInfo = cacheService.Get<object?>($"agent_info_{agentHash}");
                if (agentInfo != null)
                {
                    try
                    {
                        // Check multiple possible property names for hive ID
                        var hiveId = GetPropertyValue(agentInfo, "HiveId") ??
                                    GetPropertyValue(agentInfo, "hive_id") ??
                                    GetPropertyValue(agentInfo, "hiveId");

                        if (!string.IsNullOrEmpty(hiveId?.ToString()) && !hiveIds.Contains(hiveId.ToString()))
                        {
                            hiveIds.Add(hiveId?.ToString() ?? string.Empty);
                        }
                    }
                    catch { }
                }
            }

            // Check for hive-specific cache entries
            var hiveInfoKeys = await GetCacheKeysWithPatternAsync(cacheService, "hive_info_*", cancellationToken);
            foreach (var key in hiveInfoKeys)
            {
                // The key's prefix is stripped to give the ID, so "hive_info_abc" yields "abc".
                var hiveId = key.Replace("hive_info_", "");
                if (!string.IsNullOrEmpty(hiveId) && !hiveIds.Contains(hiveId))
                {
                    hiveIds.Add(hiveId);
                }
            }

            // If no hive IDs found, generate a default one based on machine name
            if (hiveIds.Count == 0)
            {
                var defaultHiveId = GenerateDefaultHiveId();
                if (!string.IsNullOrEmpty(defaultHiveId))
                {
                    hiveIds.Add(defaultHiveId);
                }
            }

        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error getting hive IDs: {ex.Message}");
        }

        // Distinct removes any repeats that slipped past the Contains checks.
        return hiveIds.Distinct().ToList();
    }

    /// <summary>
    /// Get all known agent hashes from cache
    /// </summary>
    public static async Task<List<string>> GetAllAgentHashesAsync(ICacheService cacheService, CancellationToken cancellationToken = default)
    {
        var agentHashes = new List<string>();

        try
        {
            // Check UDP discovered agents
            var udpAgents = cacheService.Get<Dictionary<string, Dictionary<string, string>>>("udp_discovered_agents");
            if (udpAgents != null)
            {
                // Keys from the discovery dictionary are added without a Contains check; the
                // Distinct at the end removes any repeats.
                agentHashes.AddRange(udpAgents.Keys.Where(k => !string.IsNullOrEmpty(k)));
            }

            // Check for agent-specific cache entries
            var agentInfoKeys = await GetCacheKeysWithPatternAsync(cacheService, "agent_info_*", cancellationToken);
            foreach (var key in agentInfoKeys)
            {
                // Stripping the prefix from a key such as "agent_info_a1b2" gives the hash "a1b2".
                var agentHash = key.Replace("agent_info_", "");
                if (!string.IsNullOrEmpty(agentHash) && !agentHashes.Contains(agentHash))
                {
                    agentHashes.Add(agentHash);
                }
            }

            // Check for queen bee cache entries
            var queenData = cacheService.Get<Dictionary<string, object?>>("queen_bee_data");
            // The queen is added only when queen_bee_data holds a non-empty current_queen value
            // that is not already listed.
            if (queenData != null &&
                queenData.TryGetValue("current_queen", out var queenHashObj) &&
                queenHashObj?.ToString() is string queenHash &&
                !string.IsNullOrEmpty(queenHash) && !agentHashes.Contains(queenHash))
            {
                agentHashes.Add(queenHash);
            }

        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error getting agent hashes: {ex.Message}");
        }

        return agentHashes.Distinct().ToList();
    }

    /// <summary>
    /// Get all cache keys that match a pattern
    /// </summary>
    public static Task<List<string>> GetCacheKeysWithPatternAsync(ICacheService cacheService, string pattern, CancellationToken cancellationToken = default)
    {
        // The work is done synchronously and wrapped with Task.FromResult, so callers awaiting it
        // get a completed task.
        var keys = new List<string>();

        try
        {
            // For FileCacheService, we need to access the cache directory (most efficient local approach)
            if (cacheService is FileCacheService fileCache)
            {
                var cacheDir = fileCache.GetCacheDirectoryStats().CacheDirectory;
                if (System.IO.Directory.Exists(cacheDir))
                {
                    // Only the asterisk is rewritten, so "agent_info_*" becomes the file search
                    // pattern "agent_info_*.cache".
                    var searchPattern = pattern.Replace("*", "*.cache");
                    var files = System.IO.Directory.GetFiles(cacheDir, searchPattern);

                    foreach (var file in files)
                    {
                        // Dropping the ".cache" extension turns the file name back into the key,
                        // e.g. "agent_info_a1b2.cache" gives "agent_info_a1b2".
                        var key = System.IO.Path.GetFileNameWithoutExtension(file);
                        if (!string.IsNullOrEmpty(key))
                        {
                            keys.Add(key);
                        }
                    }
                }
            }
            else
            {
                // For any other cache service (Redis, or others), use the cache service method
                try
                {
                    // Get all cached query keys
                    var allKeys = cacheService.GetCachedQueries();

                    // DEBUG: Log what we found
                    System.Diagnostics.Debug.WriteLine($"DEBUG: Found {allKeys.Count} total keys in Redis:");
                    // At most ten keys are written to the debug output, followed by a count of the
                    // rest.
                    foreach (var key in allKeys.Take(10))
                    {
                        System.Diagnostics.Debug.WriteLine($"  - {key}");
                    }
                    if (allKeys.Count > 10)
                    {
                        System.Diagnostics.Debug.WriteLine($"  ... and {allKeys.Count - 10} more keys");
                    }

                    // Filter keys by pattern
                    var regexPattern = "^" + pattern.Replace("*", ".*") + "$";
                    var regex = new System.Text.RegularExpressions.Regex(regexPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    System.Diagnostics.Debug.WriteLine($"DEBUG: Looking for pattern '{pattern}' (regex: '{regexPattern}')");

                    foreach (var key in allKeys)
                    {
                        if (regex.IsMatch(key))
                        {
                            keys.Add(key);
                            System.Diagnostics.Debug.WriteLine($"DEBUG: MATCHED key: {key}");
                        }
                    }

                    System.Diagnostics.Debug.WriteLine($"DEBUG: Found {keys.Count} matching keys for pattern '{pattern}'");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"Error getting keys from cache service: {ex.Message}");

                    var commonKeys = new[] { "agent_info_", "hive_info_", "queen_bee_data", "hive_status_current", "udp_discovered_agents", "performance_metrics", "health_status" };
                    foreach (var commonKey in commonKeys)
                    {
                        if (pattern.Replace("*", "").StartsWith(commonKey.Replace("_", "")))
                        {
                            break;
                        }
                    }
                }
            }

        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error getting cache keys with pattern '{pattern}': {ex.Message}");
        }

        // An empty list comes back when the directory is missing, nothing matches or an error was
        // caught.
        return Task.FromResult(keys);
    }

    /// <summary>
    /// Check if a cache key exists
    /// </summary>
    public static bool CacheKeyExists(ICacheService cacheService, string key)
    {
        // A key counts as present only if its stored value is non-null; a null value and a failed
        // read both give false.
        try
        {
            var value = cacheService.Get<object?>(key);
            return value != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Get all hive-related cache keys for debugging
    /// </summary>
    public static async Task<Dictionary<string, List<string>>> GetAllHiveCacheKeysAsync(ICacheService cacheService, CancellationToken cancellationToken = default)
    {
        // Every category list exists from the start, so callers can index any of the six names
        // without checking.
        var result = new Dictionary<string, List<string>>
        {
            ["agent_info"] = new List<string>(),
            ["hive_info"] = new List<string>(),
            ["queen_data"] = new List<string>(),
            ["performance"] = new List<string>(),
            ["health"] = new List<string>(),
            ["other"] = new List<string>()
        };

        try
        {
            // Get keys by pattern
            var patterns = new[]
            {
                "agent_info_*",
                "hive_info_*",
                "queen_*",
                "performance_*",
                "health_*"
            };

            foreach (var pattern in patterns)
            {
                var keys = await GetCacheKeysWithPatternAsync(cacheService, pattern, cancellationToken);
                // The category is the text before the first underscore: "performance_*" and
                // "health_*" map to their own lists, while "agent", "hive" and "queen" are not
                // keys of result and their matches go to "other".
                var category = pattern.Split('_')[0];

                if (result.ContainsKey(category))
                {
                    result[category].AddRange(keys);
                }
                else
                {
                    result["other"].AddRange(keys);
                }
            }

            // Also check for common keys that might not follow patterns
            var knownKeys = new[]
            {
                "hive_status_current",
                "udp_discovered_agents",
                "queen_bee_data",
                "global_registry_connected",
                "global_registry_health"
            };

            // These fixed keys are probed one by one with CacheKeyExists, and each one that holds
            // a value is added to "other".
            foreach (var key in knownKeys)
            {
                if (CacheKeyExists(cacheService, key))
                {
                    result["other"].Add(key);
                }
            }

        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error getting hive cache keys: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Generate a default hive ID based on machine characteristics
    /// </summary>
    public static string GenerateDefaultHiveId()
    {
        try
        {
            // The machine name is lower-cased into the ID, so a machine called "NODE01" gives
            // "hive_node01".
            var machineName = Environment.MachineName;
            return $"hive_{machineName.ToLowerInvariant()}";
        }
        catch { }

        // Reached only when reading the machine name throws.
        return "hive_default";
    }

    /// <summary>
    /// Safely get a property value from an object
    /// </summary>
    private static string? GetPropertyValue(dynamic? obj, string propertyName)
    {
        // Any failure in the three lookups below is swallowed, and the method returns null.
        try
        {
            // A dictionary is read by exact key, and a stored null value gives null.
            if (obj is Dictionary<string, object?> dict)
            {
                if (dict.TryGetValue(propertyName, out var value))
                {
                    return value?.ToString() ?? null;
                }
            }
            // The file and SQLite caches give the value back as a JsonElement.
            else if (obj is System.Text.Json.JsonElement element)
            {
                // TryGetProperty throws when the element is not a JSON object; the catch below
                // turns that into null.
                return element.TryGetProperty(propertyName, out var value) ? value.ToString() : null;
            }
            else if (obj != null)
            {
                // For any other object, reflection looks for a public instance property with
                // exactly this name and returns its value as text.
                var type = obj.GetType();
                var property = type.GetProperty(propertyName);
                if (property != null)
                {
                    var value = property.GetValue(obj);
                    return value?.ToString() ?? null;
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Clear all hive-related cache keys
    /// </summary>
    public static async Task<int> ClearHiveCacheAsync(ICacheService cacheService, CancellationToken cancellationToken = default)
    {
        var clearedCount = 0;

        try
        {
            // Keys are taken from every category, including "other", so the fixed status and
            // registry keys are cleared as well.
            var allKeys = await GetAllHiveCacheKeysAsync(cacheService, cancellationToken);

            foreach (var category in allKeys.Values)
            {
                foreach (var key in category)
                {
                    try
                    {
                        // Try to remove the key - use Invalidate method if available, otherwise set to null
                        bool removed = false;
                        try
                        {
                            // Invalidate is tried first; if it throws, the key is written again as
                            // null with a zero lifetime.
                            cacheService.Invalidate(key);
                            removed = true;
                        }
                        catch
                        {
                            // If Invalidate doesn't work, try setting to null
                            try
                            {
                                cacheService.Set(key, (object?)null, TimeSpan.Zero);
                                removed = true;
                            }
                            catch
                            {
                                // Key might not exist or cache doesn't support deletion
                            }
                        }

                        // A key is counted when either removal call returns without throwing,
                        // whether or not it held a value.
                        if (removed)
                        {
                            clearedCount++;
                        }
                    }
                    catch
                    {
                        // Key might not exist or cache doesn't support deletion
                    }
                }
            }

        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error clearing hive cache: {ex.Message}");
        }

        // The count covers only the keys processed before any exception reached the outer catch.
        return clearedCount;
    }
}
