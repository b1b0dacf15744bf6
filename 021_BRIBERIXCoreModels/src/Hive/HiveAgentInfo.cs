namespace BRIBERIX.Core.Models.Hive {
    /// <summary>
    /// One agent as a hive sees it: where it is, whether it is online and what it reports.
    /// </summary>
    public class HiveAgentInfo
    {
        public string AgentHash { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string HiveId { get; set; } = string.Empty;
        public bool IsOnline { get; set; }
        public bool IsQueen { get; set; }
        public DateTime LastUpdated { get; set; }
        public double CpuUsagePercent { get; set; }
        public long AvailableMemoryMB { get; set; }
        public long UsedMemoryMB { get; set; }
        public Dictionary<string, object> Metadata { get; set; } = new();
    }
}
