using BRIBERIX.Core.Models.Agent;

namespace BRIBERIX.Core.Models.GlobalRegistry {
    /// <summary>
    /// Agent registration request for Global Registry
    /// </summary>
    public class AgentRegistrationRequest
    {
        /// <summary>
        /// Agent information to register
        /// </summary>
        public GlobalAgentInfo AgentInfo { get; set; } = new();

        /// <summary>
        /// Registration token for validation
        /// DRTP Token for agent registration with Global Registry
        /// </summary>
        public string RegistrationToken { get; set; } = string.Empty;

        /// <summary>
        /// Authentication data
        /// </summary>
        public Dictionary<string, string> AuthenticationData { get; set; } = new();
    }

    /// <summary>
    /// Agent registration response
    /// </summary>
    public class AgentRegistrationResponse
    {
        /// <summary>
        /// Whether registration was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Response message
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Assigned device hash (if different from requested)
        /// </summary>
        public string AssignedDeviceHash { get; set; } = string.Empty;

        /// <summary>
        /// Network ID assigned to the agent
        /// </summary>
        public string NetworkId { get; set; } = string.Empty;

        /// <summary>
        /// Registration expiration time
        /// </summary>
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// List of bridges assigned to this agent
        /// </summary>
        public List<string> AssignedBridges { get; set; } = new();

        /// <summary>
        /// Registration configuration
        /// </summary>
        public Dictionary<string, string> Configuration { get; set; } = new();
    }

    /// <summary>
    /// Agent discovery response
    /// </summary>
    public class AgentDiscoveryResponse
    {
        /// <summary>
        /// Whether discovery was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Response message
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Discovered agents
        /// </summary>
        public List<GlobalAgentInfo> Agents { get; set; } = new();

        /// <summary>
        /// Network topologies
        /// </summary>
        public Dictionary<string, NetworkTopology> NetworkTopologies { get; set; } = new();

        /// <summary>
        /// Total count of matching agents
        /// </summary>
        public int TotalCount { get; set; }
    }
}
