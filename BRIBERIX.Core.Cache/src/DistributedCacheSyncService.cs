/*
 * Wraps a local ICacheService so that reads stay local while writes and invalidations are also
 * pushed to other servers over HTTP. Get and GetCachedQueries only delegate to the local cache.
 * Set and Invalidate update the local cache first and then start the farm sync on a background
 * task without waiting, whereas SetAsync awaits both steps in order. The server list and this
 * server's own URL are read from configuration once, in the constructor, and every request goes
 * through the one HttpClient created there.
 */
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace BRIBERIX.Core.Cache;

public class DistributedCacheSyncService : ICacheService
{
    private readonly ICacheService _localCache;
    private readonly List<string> _farmServers;
    private readonly HttpClient _httpClient;
    private readonly string _currentServerUrl;

    public DistributedCacheSyncService(ICacheService localCache, IConfiguration configuration)
    {
        _localCache = localCache;
        _httpClient = new HttpClient();
        _farmServers = [];

        // Get farm servers from configuration
        // In appsettings.json: "CacheSync:FarmServers": ["http://server1:8080", "http://server2:8080"]
        var serversSection = configuration.GetSection("CacheSync:FarmServers");
        // Only children with a non-empty value are kept, so blank entries in the array never
        // become post targets.
        foreach (var server in serversSection.GetChildren())
        {
            if (!string.IsNullOrEmpty(server.Value))
            {
                _farmServers.Add(server.Value);
            }
        }

        // A missing CurrentServerUrl becomes an empty string, and since blank servers were skipped
        // above, no entry then matches it and every listed server receives the syncs.
        _currentServerUrl = configuration["CacheSync:CurrentServerUrl"] ?? "";
        LoggingHelper<DistributedCacheSyncService>.LogInformation($"Cache sync initialized with {_farmServers.Count} farm servers");
    }

    public T Get<T>(string key)
    {
        return _localCache.Get<T>(key);
    }

    public void Set<T>(string key, T value, TimeSpan expiration)
    {
        _localCache.Set(key, value, expiration);
        // Not awaited: Set returns once the local write is done, and any sync failure is only
        // logged.
        Task.Run(() => SyncToFarmServersAsync(key, value, expiration));
    }
    public async Task SetAsync<T>(string key, T value, TimeSpan expiration)
    {
        await _localCache.SetAsync(key, value, expiration);
        await SyncToFarmServersAsync(key, value, expiration);
    }

    public void Invalidate(string key)
    {
        _localCache.Invalidate(key);
        Task.Run(() => SyncInvalidationToFarmServersAsync(key));
    }

    public List<string> GetCachedQueries()
    {
        return _localCache.GetCachedQueries();
    }

    /// <summary>
    /// Sync cache to all farm servers (async, non-blocking)
    /// </summary>
    private async Task SyncToFarmServersAsync<T>(string key, T value, TimeSpan expiration)
    {
        // Value is serialized here and the whole object again in SyncToServerAsync, so it travels
        // as a JSON string inside the body; expiration is sent as fractional minutes, e.g. 90
        // seconds becomes 1.5.
        var syncData = new
        {
            Key = key,
            Value = JsonConvert.SerializeObject(value),
            ExpirationMinutes = expiration.TotalMinutes,
            SourceServer = _currentServerUrl
        };

        var tasks = new List<Task>();

        foreach (var server in _farmServers)
        {
            // Exact, case-sensitive string match against the configured URL of this server.
            if (server != _currentServerUrl) // Don't sync to self
            {
                tasks.Add(SyncToServerAsync(server, "sync", syncData));
            }
        }

        try
        {
            // With no other servers the list is empty and this completes at once;
            // SyncToServerAsync catches and logs its own errors, so this await normally does not
            // throw.
            await Task.WhenAll(tasks);
            LoggingHelper<DistributedCacheSyncService>.LogInformation("Cache sync completed for key: " + key);
        }
        catch (Exception ex)
        {
            LoggingHelper<DistributedCacheSyncService>.LogWarning("Some cache sync operations failed for key " + key + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Sync cache invalidation to all farm servers
    /// </summary>
    private async Task SyncInvalidationToFarmServersAsync(string key)
    {
        var syncData = new
        {
            Key = key,
            SourceServer = _currentServerUrl
        };

        var tasks = new List<Task>();

        foreach (var server in _farmServers)
        {
            if (server != _currentServerUrl)
            {
                tasks.Add(SyncToServerAsync(server, "invalidate", syncData));
            }
        }

        try
        {
            await Task.WhenAll(tasks);
            LoggingHelper<DistributedCacheSyncService>.LogInformation("Cache invalidation sync completed for key: " + key);
        }
        catch (Exception ex)
        {
            LoggingHelper<DistributedCacheSyncService>.LogWarning("Some cache invalidation sync operations failed for key " + key + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Send sync request to another server
    /// </summary>
    private async Task SyncToServerAsync(string serverUrl, string action, object data)
    {
        try
        {
            var json = JsonConvert.SerializeObject(data);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{serverUrl}/CacheSync/{action}", content);

            // A non-success status is only logged; nothing is retried or thrown back to the
            // caller.
            if (!response.IsSuccessStatusCode)
            {
                LoggingHelper<DistributedCacheSyncService>.LogWarning($"Cache sync to {serverUrl} failed: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<DistributedCacheSyncService>.LogWarning("Cache sync to " + serverUrl + " failed: " + ex.Message);
        }
    }
}
