using BRIBERIX.Core.Cache;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BRIBERIX.Core.Agent.Hive;

namespace BRIBERIX.Core.Agent.Hive.Extensions;

/// <summary>
/// Extension methods for IServiceCollection to register Hive services
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Add hive client to service collection
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configureOptions">Configuration action</param>
    /// <returns>Updated service collection</returns>
    public static IServiceCollection AddHiveClient(this IServiceCollection services, Action<HiveClientConfig> configureOptions = null)
    {
        // The options are applied once at registration, and the same config instance is registered
        // and handed to the client.
        var config = new HiveClientConfig();
        configureOptions?.Invoke(config);

        // Calling this more than once adds another config and client registration; the one added
        // last is what gets resolved.
        services.AddSingleton(config);
        services.AddSingleton<IHiveClient>(provider =>
        {
            var cacheService = provider.GetRequiredService<ICacheService>();
            // The logger is optional here, and the client is given null when no logging is
            // registered.
            var logger = provider.GetService<ILogger<HiveClient>>();
            return new HiveClient(cacheService, config, logger);
        });

        return services;
    }

    /// <summary>
    /// Add hive client with agent hash
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="agentHash">Agent hash</param>
    /// <param name="configureOptions">Additional configuration</param>
    /// <returns>Updated service collection</returns>
    public static IServiceCollection AddHiveClient(this IServiceCollection services, string agentHash, Action<HiveClientConfig> configureOptions = null)
    {
        return services.AddHiveClient(config =>
        {
            config.AgentHash = agentHash;
            // The caller's action runs after AgentHash is set, so it can override the hash.
            configureOptions?.Invoke(config);
        });
    }

    /// <summary>
    /// Add hive client with basic configuration
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="agentHash">Agent hash</param>
    /// <param name="refreshIntervalMinutes">Refresh interval in minutes</param>
    /// <param name="enableAutoRefresh">Enable automatic data refresh</param>
    /// <returns>Updated service collection</returns>
    public static IServiceCollection AddHiveClient(this IServiceCollection services, string agentHash, int refreshIntervalMinutes = 1, bool enableAutoRefresh = true)
    {
        return services.AddHiveClient(config =>
        {
            config.AgentHash = agentHash;
            // The interval comes from whole minutes. With zero or a negative value, the interval
            // becomes a zero or negative TimeSpan.
            config.RefreshInterval = TimeSpan.FromMinutes(refreshIntervalMinutes);
            config.EnableAutoRefresh = enableAutoRefresh;
        });
    }
}
