using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIBERIX.Core.Agent.Hive.Local
{
    /// <summary>
    /// Represents local hive cache data retrieved from a specific queen agent via hub communication
    /// </summary>
    public class LocalHiveCacheData
    {
        /// <summary>
        /// Whether the cache retrieval was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The agent hash this cache data was retrieved from
        /// </summary>
        public string AgentHash { get; set; } = string.Empty;

        /// <summary>
        /// Timestamp when this cache data was retrieved
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Type of agent cache (typically "Queen")
        /// </summary>
        public string CacheType { get; set; } = string.Empty;

        /// <summary>
        /// The actual hive cache data from the queen agent
        /// </summary>
        public Dictionary<string, object> HiveCacheData { get; set; } = new();

        /// <summary>
        /// Statistics about the cache data
        /// </summary>
        public Dictionary<string, object> Statistics { get; set; } = new();

        /// <summary>
        /// Error message if the operation failed
        /// </summary>
        public string? Error { get; set; }

        /// <summary>
        /// Gets specific agent information from the cached data
        /// </summary>
        public object? AgentInfo => HiveCacheData.TryGetValue("agent_info", out var info) ? info : null;

        /// <summary>
        /// Gets queen bee data from the cached data
        /// </summary>
        public object? QueenBeeData => HiveCacheData.TryGetValue("queen_bee_data", out var data) ? data : null;

        /// <summary>
        /// Gets hive status from the cached data
        /// </summary>
        public object? HiveStatus => HiveCacheData.TryGetValue("hive_status_current", out var status) ? status : null;

        /// <summary>
        /// Gets UDP discovered agents from the cached data
        /// </summary>
        public object? UdpDiscoveredAgents => HiveCacheData.TryGetValue("udp_discovered_agents", out var agents) ? agents : null;

        /// <summary>
        /// Gets all agent information from the cached data
        /// </summary>
        public Dictionary<string, object>? AllAgentInfo => HiveCacheData.TryGetValue("all_agent_info", out var info) ? info as Dictionary<string, object> : null;

        /// <summary>
        /// Gets regional hive statuses from the cached data
        /// </summary>
        public object? RegionalHiveStatuses => HiveCacheData.TryGetValue("regional_hive_statuses", out var statuses) ? statuses : null;

        /// <summary>
        /// Checks if the cache data has queen bee data
        /// </summary>
        public bool HasQueenData => Statistics.TryGetValue("has_queen_data", out var hasQueen) && hasQueen is bool && (bool)hasQueen;

        /// <summary>
        /// Checks if the cache data has hive status
        /// </summary>
        public bool HasHiveStatus => Statistics.TryGetValue("has_hive_status", out var hasStatus) && hasStatus is bool && (bool)hasStatus;

        /// <summary>
        /// Gets the number of agents in the hive
        /// </summary>
        public int AgentInfoCount => Statistics.TryGetValue("agent_info_count", out var count) && count is int ? (int)count : 0;

        /// <summary>
        /// Gets the total number of hive keys
        /// </summary>
        public int TotalHiveKeys => Statistics.TryGetValue("total_hive_keys", out var count) && count is int ? (int)count : 0;
    }
}
