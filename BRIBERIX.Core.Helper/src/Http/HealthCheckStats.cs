using System;

namespace BRIBERIX.Core.Helper.Http;


/// <summary>
/// Statistics about health check configuration and current state.
/// </summary>
public class HealthCheckStats
{
    /// <summary>
    /// Gets or sets whether health checks are enabled.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Gets or sets the last health check result (null if no cache or disabled).
    /// </summary>
    public bool? IsHealthy { get; set; }

    /// <summary>
    /// Gets or sets the timestamp of the last health check.
    /// </summary>
    public DateTime? LastCheck { get; set; }

    /// <summary>
    /// Gets or sets the cache duration for health check results.
    /// </summary>
    public TimeSpan CacheDuration { get; set; }

    /// <summary>
    /// Gets or sets the timeout for health check requests.
    /// </summary>
    public TimeSpan HealthCheckTimeout { get; set; }

    /// <summary>
    /// Gets or sets the number of currently cached endpoints.
    /// </summary>
    public int CachedEndpoints { get; set; }

    /// <summary>
    /// Gets or sets the base address being used.
    /// </summary>
    public string BaseAddress { get; set; } = string.Empty;
}
