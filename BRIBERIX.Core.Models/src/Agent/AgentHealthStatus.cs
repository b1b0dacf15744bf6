namespace BRIBERIX.Core.Models.Agent
{
    /// <summary>
    /// Snapshot of one agent's identity, process, resource and job state, plus its measured
    /// latencies; all strings default to empty rather than null.
    /// </summary>
    public class AgentHiveInfo
    {
        public string AgentHash { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public DateTime LastUpdated { get; set; }
        public bool IsOnline { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string OSVersion { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
        public float CpuUsagePercent { get; set; }
        public long AvailableMemoryMB { get; set; }
        public long WorkingSetMB { get; set; }
        public long DiskFreeSpaceGB { get; set; }
        public long DiskTotalSpaceGB { get; set; }
        public int ActiveJobCount { get; set; }
        public bool IsBusy { get; set; }
        public List<string> RunningJobs { get; set; } = new();
        /// <summary>
        /// Zero and TimeSpan.Zero are the defaults when no tasks have been queued or timed.
        /// </summary>
        public int QueuedTasks { get; set; } = 0;
        public TimeSpan AverageTaskDuration { get; set; } = TimeSpan.Zero;
        
        // Latency tracking properties
        public int LatencyToMothershipMs { get; set; } = -1;
        /// <summary>
        /// DateTime.MinValue marks latency to the mothership as never checked, alongside the -1
        /// default latency above.
        /// </summary>
        public DateTime LatencyToMothershipLastChecked { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Keyed by peer, holding the last measured latency to that peer in milliseconds; empty
        /// until any peer has been measured.
        /// </summary>
        public Dictionary<string, int> LatencyToPeersMs { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// DateTime.MinValue means peer latencies have never been checked.
        /// </summary>
        public DateTime LatencyToPeersLastChecked { get; set; } = DateTime.MinValue;
        public double Latency { get; set; } = 0.0;
    }

    /// <summary>
    /// Aggregate view across all agents; HiveHealth is a free-form string that starts as "Unknown"
    /// rather than an enum value.
    /// </summary>
    public class HiveStatus
    {
        public int TotalAgents { get; set; }
        public int HealthyAgents { get; set; }
        public int UnhealthyAgents { get; set; }
        public int OverloadedAgents { get; set; }
        public int UnderutilizedAgents { get; set; }
        public int TotalActiveJobs { get; set; }
        public double AverageLoadScore { get; set; }
        public int NetworkConnections { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<string> Recommendations { get; set; } = new();
        public string HiveHealth { get; set; } = "Unknown";
        public double LoadScore { get; set; }
        public int QueuedTasks { get; set; }
        public TimeSpan AverageTaskDuration { get; set; }
    }

    /// <summary>
    /// Scoring breakdown for one agent when choosing a lead; Score sits beside its component scores
    /// and the online bonus.
    /// </summary>
    public class QueenCandidate
    {
        public string AgentHash { get; set; } = "";
        public double Score { get; set; }
        public double CpuScore { get; set; }
        public double MemoryScore { get; set; }
        public double UptimeScore { get; set; }
        public double OnlineBonus { get; set; }
    }

    /// <summary>
    /// One recorded change of lead agent, with the hash of the new lead, when it took over, and a
    /// free-text event label.
    /// </summary>
    public class QueenHistoryEntry
    {
        public string QueenHash { get; set; } = "";
        public DateTime CoronationTime { get; set; }
        public string Event { get; set; } = "";
    }
}
