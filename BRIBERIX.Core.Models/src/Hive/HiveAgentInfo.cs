using BRIBERIX.Core.Models.Agent;

namespace BRIBERIX.Core.Models.Hive
{
    /// <summary>
    /// One agent as a hive sees it: the agent's snapshot plus its hive, queen role, used memory
    /// and the raw values it reported.
    /// </summary>
    public class HiveAgentInfo : AgentHiveInfo
    {
        public string HiveId { get; set; } = string.Empty;
        public bool IsQueen { get; set; }
        public long UsedMemoryMB { get; set; }
        public Dictionary<string, object> Metadata { get; set; } = new();
    }
}
