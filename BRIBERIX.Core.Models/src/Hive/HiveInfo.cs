namespace BRIBERIX.Core.Models.Hive {
    /// <summary>
    /// Information about a C# Hive network (with Queen/Worker architecture)
    /// </summary>
    public class HiveInfo
    {
        /// <summary>
        /// Hive identifier
        /// </summary>
        public string HiveId { get; set; } = string.Empty;

        /// <summary>
        /// Hive name
        /// </summary>
        public string HiveName { get; set; } = string.Empty;

        /// <summary>
        /// Network subnet for this hive
        /// </summary>
        public string Subnet { get; set; } = string.Empty;

        /// <summary>
        /// Number of agents in this hive
        /// </summary>
        public int AgentCount { get; set; }

        /// <summary>
        /// Agent hashes in this hive
        /// </summary>
        public List<string> AgentHashes { get; set; } = new();

        /// <summary>
        /// Queen agent hash for this hive
        /// </summary>
        public string? QueenHash { get; set; }

        /// <summary>
        /// Queen agent name
        /// </summary>
        public string? QueenName { get; set; }

        /// <summary>
        /// Whether this hive has an elected queen
        /// </summary>
        public bool HasQueen => !string.IsNullOrEmpty(QueenHash);

        /// <summary>
        /// Hive health status
        /// </summary>
        public HiveHealthStatus HealthStatus { get; set; } = HiveHealthStatus.Unknown;

        /// <summary>
        /// Average CPU usage across hive agents
        /// </summary>
        public double AverageCpuUsage { get; set; }

        /// <summary>
        /// Average memory usage across hive agents
        /// </summary>
        public double AverageMemoryUsage { get; set; }

        /// <summary>
        /// Total available memory across hive agents
        /// </summary>
        public long TotalAvailableMemoryMB { get; set; }

        /// <summary>
        /// Number of active agents in hive
        /// </summary>
        public int ActiveAgentCount { get; set; }

        /// <summary>
        /// Last update time for this hive
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Queen election timestamp
        /// </summary>
        public DateTime? QueenLastUpdated { get; set; }

        /// <summary>
        /// Additional hive-specific metadata
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new();
    }
}
