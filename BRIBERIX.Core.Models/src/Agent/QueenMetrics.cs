namespace BRIBERIX.Core.Models.Agent
{
    /// <summary>
    /// Metrics for evaluating a queen candidate agent
    /// </summary>
    public class QueenMetrics
    {
        /// <summary>
        /// Unique hash of the agent
        /// </summary>
        public string AgentHash { get; set; } = "";
        
        /// <summary>
        /// Name of the agent
        /// </summary>
        public string AgentName { get; set; } = "";
        
        /// <summary>
        /// IP address of the agent
        /// </summary>
        public string IpAddress { get; set; } = "";
        
        /// <summary>
        /// Number of agents in the hive (including this one)
        /// </summary>
        public int HiveSize { get; set; } = 1;
        
        /// <summary>
        /// CPU usage as a percentage (0-100)
        /// </summary>
        public double CpuUsage { get; set; } = 0;
        
        /// <summary>
        /// Memory usage as a percentage (0-100)
        /// </summary>
        public double MemoryUsage { get; set; } = 0;
        
        /// <summary>
        /// Uptime in hours
        /// </summary>
        public double UptimeHours { get; set; } = 0;
        
        /// <summary>
        /// Overall strength score
        /// </summary>
        public double StrengthScore { get; set; } = 0;
    }
}
