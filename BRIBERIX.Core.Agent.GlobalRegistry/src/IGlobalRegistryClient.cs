using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRIBERIX.Core.Models.Agent;
using BRIBERIX.Core.Models.GlobalRegistry;

namespace BRIBERIX.Core.Agent.GlobalRegistry
{
    /// <summary>
    /// Client for the Global Registry: registration, heartbeats, discovery, routing and regional scan locks
    /// </summary>
    public interface IGlobalRegistryClient : IDisposable
    {
        /// <summary>Raised after a successful registration</summary>
        event EventHandler<EventArgs> Connected;
        /// <summary>Raised when the agent is unregistered or heartbeats fail</summary>
        event EventHandler<EventArgs> Disconnected;
        /// <summary>Raised when a registry call fails</summary>
        event EventHandler<RegistryErrorEventArgs> Error;

        /// <summary>Whether the agent is registered and heartbeats succeed</summary>
        bool IsConnected { get; }
        /// <summary>Base URL of the registry</summary>
        string RegistryUrl { get; }

        /// <summary>Register agent with global registry</summary>
        Task<AgentRegistrationResponse> RegisterAgentAsync(AgentRegistrationRequest request, CancellationToken cancellationToken = default);
        /// <summary>Update agent information in registry</summary>
        Task<bool> UpdateAgentAsync(GlobalAgentInfo agentInfo, CancellationToken cancellationToken = default);
        /// <summary>Send heartbeat to registry</summary>
        Task<bool> SendHeartbeatAsync(string deviceHash, AgentHealthMetrics healthMetrics = null, CancellationToken cancellationToken = default);
        /// <summary>Unregister agent from registry</summary>
        Task<bool> UnregisterAgentAsync(string deviceHash, CancellationToken cancellationToken = default);
        /// <summary>Discover agents in the network</summary>
        Task<AgentDiscoveryResponse> DiscoverAgentsAsync(AgentDiscoveryRequest request, CancellationToken cancellationToken = default);
        /// <summary>Get agent information by device hash</summary>
        Task<GlobalAgentInfo?> GetAgentAsync(string deviceHash, CancellationToken cancellationToken = default);
        /// <summary>Get all agents in a network</summary>
        Task<List<GlobalAgentInfo>> GetNetworkAgentsAsync(string networkId, CancellationToken cancellationToken = default);
        /// <summary>Get network topology information</summary>
        Task<NetworkTopology?> GetNetworkTopologyAsync(string networkId, CancellationToken cancellationToken = default);
        /// <summary>Find optimal route between two agents</summary>
        Task<MessageRoute?> FindRouteAsync(string sourceDeviceHash, string targetDeviceHash, CancellationToken cancellationToken = default);
        /// <summary>Get available bridge agents for cross-network communication</summary>
        Task<List<GlobalAgentInfo>> GetBridgeAgentsAsync(string? sourceNetworkId = null, string? targetNetworkId = null, CancellationToken cancellationToken = default);
        /// <summary>Subscribe to real-time agent updates</summary>
        Task<bool> SubscribeToAgentUpdatesAsync(string deviceHash, Func<GlobalAgentInfo, Task> onAgentUpdated, CancellationToken cancellationToken = default);
        /// <summary>Subscribe to network topology updates</summary>
        Task<bool> SubscribeToNetworkUpdatesAsync(string networkId, Func<NetworkTopology, Task> onNetworkUpdated, CancellationToken cancellationToken = default);
        /// <summary>Get registry statistics</summary>
        Task<GlobalRegistryStats> GetRegistryStatsAsync(CancellationToken cancellationToken = default);
        /// <summary>Test connectivity to the global registry</summary>
        Task<bool> TestConnectivityAsync(CancellationToken cancellationToken = default);
        /// <summary>Gets the current health status of the GlobalRegistry</summary>
        Task<RegistryHealthStatus> GetHealthStatusAsync(CancellationToken cancellationToken = default);
        /// <summary>Claim exclusive regional scan lock for intensive network operations</summary>
        Task<bool> ClaimRegionalScanLockAsync(string deviceHash, int lockDurationMinutes = 60, CancellationToken cancellationToken = default);
        /// <summary>Get current regional scan lock status</summary>
        Task<RegionalScanLockStatus?> GetRegionalScanLockStatusAsync(CancellationToken cancellationToken = default);
        /// <summary>Release the regional scan lock</summary>
        Task<bool> ReleaseRegionalScanLockAsync(string deviceHash, CancellationToken cancellationToken = default);
    }
}
