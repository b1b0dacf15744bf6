namespace BRIBERIX.Core.Agent.Hive;

/// <summary>
/// Configuration for the hive client
/// </summary>
public class HiveClientConfig
{
    /// <summary>
    /// Hash of the current agent (at least 8 characters)
    /// </summary>
    public string AgentHash { get; set; } = string.Empty;

    /// <summary>
    /// Interval of the automatic hive data refresh
    /// </summary>
    public TimeSpan RefreshInterval { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Enable automatic data refresh
    /// </summary>
    public bool EnableAutoRefresh { get; set; } = true;
}
