namespace BRIBERIX.Core.Models.Hive {
    /// <summary>
    /// Global statistics across all C# Hives
    /// </summary>
    public class HiveStatistics
    {
        /// <summary>
        /// Total number of hives
        /// </summary>
        public int TotalHives { get; set; }

        /// <summary>
        /// Total number of active hives
        /// </summary>
        public int ActiveHives { get; set; }

        /// <summary>
        /// Total number of agents across all hives
        /// </summary>
        public int TotalAgents { get; set; }

        /// <summary>
        /// Total number of active agents
        /// </summary>
        public int ActiveAgents => OnlineAgents;

        /// <summary>
        /// Total online agents (alias for ActiveAgents)
        /// </summary>
        public int OnlineAgents { get; set; }

        /// <summary>
        /// Total number of queens (one per hive)
        /// </summary>
        public int HivesWithQueens { get; set; }

        /// <summary>
        /// Average hive size
        /// </summary>
        public double AverageHiveSize { get; set; }

        /// <summary>
        /// Overall network health status
        /// </summary>
        public HiveHealthStatus OverallHealth { get; set; }

        /// <summary>
        /// Health status distribution across hives
        /// </summary>
        public Dictionary<HiveHealthStatus, int> HealthDistribution { get; set; } = new();

        /// <summary>
        /// Statistics calculation timestamp
        /// </summary>
        public DateTime CalculatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// All hive information
        /// </summary>
        public List<HiveInfo> Hives { get; set; } = new();
    }
}
