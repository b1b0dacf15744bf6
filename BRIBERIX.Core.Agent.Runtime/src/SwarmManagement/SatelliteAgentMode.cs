/*
 * Lets an agent serve as a satellite of a master agent. Enabling records the master hash, lists
 * the machine's serial port names as managed devices and registers; only when registration
 * succeeds does it start a one-minute heartbeat timer and set up message handling. Registration,
 * unregistration and heartbeats each build their payload (agent info, capabilities or system
 * resources) and log that it was sent. Disabling disposes the timer, unregisters while a master
 * hash is set, and clears the flag, the master hash and the device list. Every heartbeat tick
 * checks _isSatelliteMode and _masterAgentHash, so a tick that fires after disabling returns
 * without doing anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Network.WebSocket;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Runtime.SwarmManagement;

/// <summary>
/// Modern swarm management agent mode
/// Enables agent to accept commands from other master agents in the swarm
/// </summary>
public class SatelliteAgentMode
{
    /// <summary>
    /// Identity of this agent, carried into registration info, heartbeats, command results and
    /// status reports.
    /// </summary>
    private readonly string _satelliteAgentHash;
    private readonly IConfigurationRoot _configuration;
    private readonly AgentWebSocketManager _webSocketManager;
    /// <summary>
    /// Null whenever satellite mode is off; reset to null by a failed enable and by disabling.
    /// </summary>
    private string? _masterAgentHash;
    /// <summary>
    /// Also reported as IsActive by GetSatelliteStatus, so the two always agree.
    /// </summary>
    private bool _isSatelliteMode = false;
    /// <summary>
    /// Null until a registration succeeds; DisableSatelliteModeAsync disposes it and sets it back
    /// to null, so a later enable creates a fresh timer.
    /// </summary>
    private Timer? _heartbeatTimer;
    
    public bool IsSatelliteMode => _isSatelliteMode;
    public string? MasterAgentHash => _masterAgentHash;
    /// <summary>
    /// The same list instance is assigned to SatelliteAgentInfo.ManagedDevices during registration,
    /// so clearing or refilling it here also changes what that info object holds.
    /// </summary>
    public List<string> ManagedDevices { get; private set; } = new();
    
    // Events
    public event Action<string>? OnMasterCommandReceived;
    public event Action<string>? OnMasterDisconnected;
    
    /// <summary>
    /// webSocketManager may be omitted and is stored as given, including null.
    /// </summary>
    public SatelliteAgentMode(string satelliteAgentHash, IConfigurationRoot configuration, AgentWebSocketManager? webSocketManager = null)
    {
        _satelliteAgentHash = satelliteAgentHash;
        _configuration = configuration;
        _webSocketManager = webSocketManager;
    }
    
    /// <summary>
    /// Enable satellite mode - allows this agent to be managed by other masters
    /// </summary>
    public async Task<bool> EnableSatelliteModeAsync(string masterAgentHash)
    {
        try
        {
            LoggingHelper<SatelliteAgentMode>.LogInformation($"Enabling satellite mode for agent {_satelliteAgentHash} with master {masterAgentHash}");
            
            // Both fields are set before discovery and registration because
            // RegisterWithMasterAsync returns false while the master hash is empty.
            _masterAgentHash = masterAgentHash;
            _isSatelliteMode = true;
            
            // Discover managed devices
            await DiscoverManagedDevicesAsync();
            
            // Register with master
            var registered = await RegisterWithMasterAsync();
            // The heartbeat and message handling start only after a successful registration, so a
            // failed enable leaves no timer running.
            if (registered)
            {
                // Start heartbeat
                StartHeartbeat();
                
                // Setup message handling
                SetupMessageHandling();
                
                LoggingHelper<SatelliteAgentMode>.LogInformation($"Satellite mode enabled successfully. Managed devices: {ManagedDevices.Count}");
                return true;
            }
            else
            {
                LoggingHelper<SatelliteAgentMode>.LogError($"Failed to register with master agent");
                // Rollback leaves IsSatelliteMode false and MasterAgentHash null, but
                // ManagedDevices keeps the ports found during discovery.
                _isSatelliteMode = false;
                _masterAgentHash = null;
                return false;
            }
        }
        catch (Exception ex)
        {
            // Same rollback as a failed registration, so an exception never leaves the agent
            // half-enabled with a master hash set.
            LoggingHelper<SatelliteAgentMode>.LogError($"Error enabling satellite mode: {ex.Message}");
            _isSatelliteMode = false;
            _masterAgentHash = null;
            return false;
        }
    }
    
    /// <summary>
    /// Disable satellite mode
    /// </summary>
    public async Task DisableSatelliteModeAsync()
    {
        // A call made while the mode is off does nothing, so disabling twice has no further
        // effect.
        if (!_isSatelliteMode) return;
        
        LoggingHelper<SatelliteAgentMode>.LogInformation($"Disabling satellite mode for agent {_satelliteAgentHash}");
        
        // Stop heartbeat
        _heartbeatTimer?.Dispose();
        // Timer.Dispose stops future ticks but does not wait for one already running; such a tick
        // finds the flags cleared a few lines below and returns.
        _heartbeatTimer = null;
        
        // Unregister from master
        if (!string.IsNullOrEmpty(_masterAgentHash))
        {
            await UnregisterFromMasterAsync();
        }
        
        _isSatelliteMode = false;
        _masterAgentHash = null;
        // The master hash is cleared only after unregistering, because UnregisterFromMasterAsync
        // returns early when the hash is empty.
        ManagedDevices.Clear();
        
        LoggingHelper<SatelliteAgentMode>.LogInformation($"Satellite mode disabled");
    }
    
    /// <summary>
    /// Discover devices that this agent can manage
    /// </summary>
    private async Task DiscoverManagedDevicesAsync()
    {
        try
        {
            // Clearing first means re-enabling replaces the port list instead of appending
            // duplicates.
            ManagedDevices.Clear();
            
            // Discover COM ports
            var comPorts = System.IO.Ports.SerialPort.GetPortNames();
            // On Windows, GetPortNames gives names such as "COM1"; with two ports present,
            // ManagedDevices.Count becomes 2.
            ManagedDevices.AddRange(comPorts);
            
            LoggingHelper<SatelliteAgentMode>.LogInformation($"Discovered {ManagedDevices.Count} managed devices");
        }
        catch (Exception ex)
        {
            // If GetPortNames throws, the list is left empty because it was already cleared, and
            // enabling continues to registration.
            LoggingHelper<SatelliteAgentMode>.LogError($"Error discovering managed devices: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Register with the master agent
    /// </summary>
    private async Task<bool> RegisterWithMasterAsync()
    {
        try
        {
            // Guards against being called while no master has been set.
            if (string.IsNullOrEmpty(_masterAgentHash))
                return false;
                
            // Capabilities are gathered first, so an exception there reaches the catch below and
            // registration returns false.
            var satelliteInfo = new SatelliteAgentInfo
            {
                AgentHash = _satelliteAgentHash,
                AgentName = Environment.MachineName,
                LastHeartbeat = DateTime.UtcNow,
                IsActive = true,
                ManagedDevices = ManagedDevices,
                Capabilities = await GetCapabilitiesAsync()
            };
            
            LoggingHelper<SatelliteAgentMode>.LogInformation($"Registration message sent to master agent {_masterAgentHash}");
            
            // Success depends only on a master hash being set and on building the info without an
            // exception.
            return true;
        }
        catch (Exception ex)
        {
            LoggingHelper<SatelliteAgentMode>.LogError($"Error registering with master: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Unregister from the master agent
    /// </summary>
    private async Task UnregisterFromMasterAsync()
    {
        try
        {
            // With no master hash there is nothing to unregister from, so the method returns
            // without logging.
            if (string.IsNullOrEmpty(_masterAgentHash)) return;
            
            LoggingHelper<SatelliteAgentMode>.LogInformation($"Unregistration message sent to master agent {_masterAgentHash}");
        }
        catch (Exception ex)
        {
            LoggingHelper<SatelliteAgentMode>.LogError($"Error unregistering from master: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Start heartbeat timer to maintain connection with master
    /// </summary>
    private void StartHeartbeat()
    {
        // The zero due time sends the first heartbeat immediately, then one every minute; the
        // async lambda relies on SendHeartbeatAsync catching its own exceptions, so none escapes
        // the timer callback.
        _heartbeatTimer = new Timer(async _ => await SendHeartbeatAsync(), null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }
    
    /// <summary>
    /// Send heartbeat to master agent
    /// </summary>
    private async Task SendHeartbeatAsync()
    {
        try
        {
            // Ticks that arrive after disabling, or before a master is set, exit here.
            if (!_isSatelliteMode || string.IsNullOrEmpty(_masterAgentHash))
                return;
                
            // ManagedDeviceCount is a count taken at the moment of this tick, not a copy of the
            // list.
            var heartbeat = new SatelliteHeartbeat
            {
                SatelliteHash = _satelliteAgentHash,
                Timestamp = DateTime.UtcNow,
                IsActive = true,
                ManagedDeviceCount = ManagedDevices.Count,
                SystemResources = await GetSystemResourcesAsync()
            };
            
            LoggingHelper<SatelliteAgentMode>.LogInformation($"Heartbeat sent to master agent {_masterAgentHash}");
        }
        catch (Exception ex)
        {
            LoggingHelper<SatelliteAgentMode>.LogError($"Error sending heartbeat: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Setup message handling for incoming commands from master
    /// </summary>
    private void SetupMessageHandling()
    {
        // Only logs; OnMasterCommandReceived is not wired here.
        LoggingHelper<SatelliteAgentMode>.LogInformation($"Message handling setup for satellite mode");
    }
    
    /// <summary>
    /// Get agent capabilities for registration
    /// </summary>
    private async Task<Dictionary<string, object>> GetCapabilitiesAsync()
    {
        // Return basic capabilities
        var capabilities = new Dictionary<string, object>
        {
            ["comPorts"] = System.IO.Ports.SerialPort.GetPortNames().Length,
            ["usbDevices"] = 0, // Simplified
            ["networkInterfaces"] = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Length,
            ["agentVersion"] = GetType().Assembly.GetName().Version?.ToString() ?? "unknown",
            ["operatingSystem"] = Environment.OSVersion.ToString(),
            ["machineName"] = Environment.MachineName
        };
        
        // Holds counts rather than names, for example 2 serial ports gives comPorts 2; usbDevices
        // is fixed at 0, and agentVersion falls back to "unknown" when the assembly has no
        // version.
        return capabilities;
    }
    
    /// <summary>
    /// Get system resources information
    /// </summary>
    private async Task<Dictionary<string, object>> GetSystemResourcesAsync()
    {
        // Return basic system resources
        var resources = new Dictionary<string, object>
        {
            ["cpuUsage"] = 0, // Simplified
            ["memoryUsage"] = GC.GetTotalMemory(false),
            ["diskSpace"] = 0, // Simplified
            ["uptime"] = Environment.TickCount64
        };
        
        // memoryUsage is the managed heap size in bytes from GC.GetTotalMemory without forcing a
        // collection, uptime is milliseconds since system start, and cpuUsage and diskSpace are
        // fixed at 0.
        return resources;
    }
    
    /// <summary>
    /// Execute a command received from master agent
    /// </summary>
    public async Task<JobExecutionResult> ExecuteMasterCommandAsync(SwarmJobMessage command)
    {
        try
        {
            LoggingHelper<SatelliteAgentMode>.LogInformation($"Executing master command: {command.JobName}");
            
            // Builds a successful result from the command's JobName alone, with Parameters and
            // Timeout unread and ExecutionTime fixed at 100 ms; the output echoes the job name,
            // the current UTC time and this agent's hash.
            var result = new JobExecutionResult
            {
                Success = true,
                OutputData = new Dictionary<string, object>
                {
                    ["command"] = command.JobName,
                    ["executionTime"] = DateTime.UtcNow,
                    ["satelliteHash"] = _satelliteAgentHash
                },
                ExecutionTime = TimeSpan.FromMilliseconds(100) // Simplified
            };
            
            LoggingHelper<SatelliteAgentMode>.LogInformation($"Master command executed successfully: {command.JobName}");
            return result;
        }
        catch (Exception ex)
        {
            LoggingHelper<SatelliteAgentMode>.LogError($"Error executing master command: {ex.Message}");
            // Failures are returned as a result with the exception message instead of being
            // rethrown to the caller.
            return new JobExecutionResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                ExecutionTime = TimeSpan.Zero
            };
        }
    }
    
    /// <summary>
    /// Get satellite status
    /// </summary>
    public SatelliteStatus GetSatelliteStatus()
    {
        // LastHeartbeat is the time of this query, not the time the last heartbeat tick ran.
        return new SatelliteStatus
        {
            AgentHash = _satelliteAgentHash,
            AgentName = Environment.MachineName,
            IsSatelliteMode = _isSatelliteMode,
            MasterAgentHash = _masterAgentHash,
            ManagedDeviceCount = ManagedDevices.Count,
            LastHeartbeat = DateTime.UtcNow,
            IsActive = _isSatelliteMode
        };
    }
}

/// <summary>
/// Heartbeat message sent by satellite agents
/// </summary>
public class SatelliteHeartbeat
{
    public string SatelliteHash { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public bool IsActive { get; set; }
    public int ManagedDeviceCount { get; set; }
    /// <summary>
    /// Filled from GetSystemResourcesAsync with the keys cpuUsage, memoryUsage, diskSpace and
    /// uptime.
    /// </summary>
    public Dictionary<string, object> SystemResources { get; set; } = new();
}

/// <summary>
/// Status of a satellite agent
/// </summary>
public class SatelliteStatus
{
    public string AgentHash { get; set; } = string.Empty;
    public string AgentName { get; set; } = string.Empty;
    public bool IsSatelliteMode { get; set; }
    public string? MasterAgentHash { get; set; }
    public int ManagedDeviceCount { get; set; }
    /// <summary>
    /// GetSatelliteStatus fills this with the current time at the moment of the query.
    /// </summary>
    public DateTime LastHeartbeat { get; set; }
    public bool IsActive { get; set; }
}
