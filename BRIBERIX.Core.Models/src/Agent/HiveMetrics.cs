namespace BRIBERIX.Core.Models.Agent
{
    public class AgentPerformanceMetrics
    {
        public string AgentHash { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        public float CpuUsagePercent { get; set; }
        public long MemoryUsageMB { get; set; }
        public long AvailableMemoryMB { get; set; }
        public double DiskUsagePercent { get; set; }
        public bool IsHealthy { get; set; } = true;
        public double LoadScore { get; set; }
        public int NetworkLatencyMs { get; set; }
    }

    /// <summary>
    /// Per-agent job view; JobStartTimes and JobStatuses are keyed by job, separately from the
    /// RunningJobs list.
    /// </summary>
    public class AgentJobStatus
    {
        public string AgentHash { get; set; } = string.Empty;
        public DateTime LastUpdated { get; set; }
        public int ActiveJobCount { get; set; }
        public bool IsBusy { get; set; }
        public List<string> RunningJobs { get; set; } = new();
        public Dictionary<string, DateTime> JobStartTimes { get; set; } = new();
        public Dictionary<string, string> JobStatuses { get; set; } = new();
        public int QueuedTasks { get; set; } = 0;
    }

    /// <summary>
    /// New instances start at a health score of 100.0 with mothership latency flagged healthy,
    /// though IsHealthy itself defaults to false.
    /// </summary>
    public class AgentHealthStatus
    {
        public string AgentHash { get; set; } = string.Empty;
        public DateTime LastChecked { get; set; }
        public DateTime LastSeen { get; set; }
        public bool IsHealthy { get; set; }
        public List<string> HealthIssues { get; set; } = new();
        public double HealthScore { get; set; } = 100.0;
        public int ResponseTimeMs { get; set; }
        
        // Latency-based health properties
        public int LatencyToMothershipMs { get; set; } = -1;
        public bool MothershipLatencyHealthy { get; set; } = true;
        /// <summary>
        /// Peer latency values and their healthy flags are keyed separately;
        /// UnhealthyPeerConnections is stored on its own, not computed from them.
        /// </summary>
        public Dictionary<string, int> LatencyToPeersMs { get; set; } = new();
        public Dictionary<string, bool> PeerLatencyHealthy { get; set; } = new();
        public int UnhealthyPeerConnections { get; set; } = 0;
    }

    /// <summary>
    /// Nodes are keyed by string in a dictionary, so each key holds at most one node; connections
    /// are a plain list and may repeat.
    /// </summary>
    public class NetworkTopology
    {
        public DateTime MappingTime { get; set; }
        public Dictionary<string, NetworkNode> Nodes { get; set; } = new();
        public List<NetworkConnection> Connections { get; set; } = new();
    }

    public class NetworkNode
    {
        public string AgentHash { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public bool IsOnline { get; set; }
        public int Port { get; set; }
        public DateTime LastSeen { get; set; }
    }

    /// <summary>
    /// A link between two nodes of a NetworkTopology.
    /// </summary>
    public class NetworkConnection
    {
    }
}
