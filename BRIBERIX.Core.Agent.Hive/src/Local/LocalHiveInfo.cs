using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIBERIX.Core.Agent.Hive.Local
{
    /// <summary>
    /// Represents local hive information discovered via queen agents
    /// </summary>
    public class LocalHiveInfo
    {
        /// <summary>
        /// Unique identifier for the local hive (derived from queen agent)
        /// </summary>
        public string HiveId { get; set; } = string.Empty;

        /// <summary>
        /// Name of the local hive
        /// </summary>
        public string HiveName { get; set; } = string.Empty;

        /// <summary>
        /// List of agent hashes in this local hive
        /// </summary>
        public List<string> AgentHashes { get; set; } = [];

        /// <summary>
        /// Queen agent hash that provides this hive's information
        /// </summary>
        public string? QueenHash { get; set; }

        /// <summary>
        /// Health status of the local hive (Healthy, Degraded, Unhealthy)
        /// </summary>
        public string HealthStatus { get; set; } = "Unknown";

        /// <summary>
        /// Last update timestamp from queen agent
        /// </summary>
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Source agents that provided this hive information
        /// </summary>
        public List<string> SourceAgents { get; set; } = [];
    }

    /// <summary>
    /// Statistics about local hives
    /// </summary>
    public class LocalHiveStatistics
    {
        /// <summary>
        /// Total number of local hives discovered
        /// </summary>
        public int TotalLocalHives { get; set; }

        /// <summary>
        /// Total number of agents across all local hives
        /// </summary>
        public int TotalAgents { get; set; }

        /// <summary>
        /// Number of responsive queen agents
        /// </summary>
        public int ResponsiveAgents { get; set; }

        /// <summary>
        /// Number of agents with queen bee data
        /// </summary>
        public int AgentsWithQueenData { get; set; }

        /// <summary>
        /// Number of agents with hive status data
        /// </summary>
        public int AgentsWithHiveStatus { get; set; }

        /// <summary>
        /// Distribution by cache type
        /// </summary>
        public Dictionary<string, int> CacheTypeDistribution { get; set; } = new();

        /// <summary>
        /// Distribution by health status
        /// </summary>
        public Dictionary<string, int> HealthDistribution { get; set; } = new();

        /// <summary>
        /// Timestamp of statistics calculation
        /// </summary>
        public DateTime CalculatedAt { get; set; } = DateTime.UtcNow;
    }
}
