namespace BRIBERIX.Core.Models.GlobalRegistry {
    /// <summary>
    /// Agent discovery request for Global Registry, answered by AgentDiscoveryResponse
    /// </summary>
    public class AgentDiscoveryRequest
    {
    }
}
