namespace BRIBERIX.Core.Models.GlobalRegistry {
    /// <summary>
    /// Agent health metrics for Global Registry
    /// </summary>
    public class AgentHealthMetrics
    {
        /// <summary>
        /// Timestamp when health was last checked
        /// </summary>
        public DateTime LastChecked { get; set; }

        /// <summary>
        /// Whether agent is currently healthy
        /// </summary>
        public bool IsHealthy { get; set; }

        /// <summary>
        /// Response time in milliseconds for health check
        /// </summary>
        public int ResponseTimeMs { get; set; }

        /// <summary>
        /// Health score (0.0 to 1.0, 1.0 being perfect health)
        /// </summary>
        public double HealthScore { get; set; }

        /// <summary>
        /// Current health issues
        /// </summary>
        public List<string> HealthIssues { get; set; } = new();

        /// <summary>
        /// Last known failure time
        /// </summary>
        public DateTime LastFailure { get; set; }

        /// <summary>
        /// Number of consecutive failures
        /// </summary>
        public int ConsecutiveFailures { get; set; }

        /// <summary>
        /// Agent uptime
        /// </summary>
        public TimeSpan Uptime { get; set; }
    }

    /// <summary>
    /// Agent performance metrics
    /// </summary>
    public class AgentPerformanceMetrics
    {
        /// <summary>
        /// Timestamp of metrics collection
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// CPU usage percentage
        /// </summary>
        public float CpuUsagePercent { get; set; }

        /// <summary>
        /// Memory usage in MB
        /// </summary>
        public long MemoryUsageMB { get; set; }

        /// <summary>
        /// Available memory in MB
        /// </summary>
        public long AvailableMemoryMB { get; set; }

        /// <summary>
        /// Disk usage percentage
        /// Agent disk usage as percentage of total available space (0.0 to 100.0)
        /// </summary>
        public double DiskUsagePercent { get; set; }

        /// <summary>
        /// Load score
        /// </summary>
        public double LoadScore { get; set; }

        /// <summary>
        /// Number of active connections
        /// </summary>
        public int ActiveConnections { get; set; }

        /// <summary>
        /// Messages processed per minute
        /// </summary>
        public long MessagesProcessedPerMinute { get; set; }

        /// <summary>
        /// Average response time in milliseconds
        /// </summary>
        public double AverageResponseTimeMs { get; set; }

        /// <summary>
        /// Queue depth for message processing
        /// </summary>
        public int QueuedMessages { get; set; }
    }
}
