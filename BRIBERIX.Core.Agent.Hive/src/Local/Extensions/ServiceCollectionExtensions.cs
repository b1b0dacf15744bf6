using Microsoft.Extensions.DependencyInjection;
using BRIBERIX.Core.Agent.Hive.Local;
using BRIBERIX.Core.Cache;

namespace BRIBERIX.Core.Agent.Hive.Local.Extensions
{
    /// <summary>
    /// Extension methods for registering local hive services
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds local hive client services to the service collection
        /// </summary>
        /// <param name="services">Service collection</param>
        /// <param name="currentAgentHash">Current agent's hash identifier</param>
        /// <returns>Updated service collection</returns>
        public static IServiceCollection AddLocalHiveClient(this IServiceCollection services, string currentAgentHash)
        {
            // This check rejects an empty hash, which the LocalHiveClient constructor would
            // otherwise accept.
            if (string.IsNullOrEmpty(currentAgentHash))
                throw new ArgumentException("Current agent hash cannot be null or empty", nameof(currentAgentHash));

            // There is one client per container, and it is bound to this agent hash for the
            // container's lifetime.
            services.AddSingleton<ILocalHiveClient>(provider =>
            {
                var cacheService = provider.GetRequiredService<ICacheService>();
                return new LocalHiveClient(cacheService, currentAgentHash);
            });

            return services;
        }

        /// <summary>
        /// Adds local hive client services with custom configuration
        /// </summary>
        /// <param name="services">Service collection</param>
        /// <param name="configure">Configuration action</param>
        /// <returns>Updated service collection</returns>
        public static IServiceCollection AddLocalHiveClient(this IServiceCollection services, Action<LocalHiveClientOptions> configure)
        {
            var options = new LocalHiveClientOptions();
            // Only CurrentAgentHash is used. RequestTimeoutMs and MaxConcurrentRequests are not
            // passed to the client.
            configure(options);

            if (string.IsNullOrEmpty(options.CurrentAgentHash))
                throw new ArgumentException("CurrentAgentHash must be specified in options");

            // The hash is checked here and checked again by the overload it forwards to.
            return services.AddLocalHiveClient(options.CurrentAgentHash);
        }
    }

    /// <summary>
    /// Configuration options for local hive client
    /// </summary>
    public class LocalHiveClientOptions
    {
        /// <summary>
        /// Current agent's hash identifier
        /// </summary>
        public string CurrentAgentHash { get; set; } = string.Empty;

        /// <summary>
        /// Timeout for individual requests in milliseconds
        /// </summary>
        public int RequestTimeoutMs { get; set; } = 30000;

        /// <summary>
        /// Maximum number of concurrent requests
        /// </summary>
        public int MaxConcurrentRequests { get; set; } = 10;
    }
}
