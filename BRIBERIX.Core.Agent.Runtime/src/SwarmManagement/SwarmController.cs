/*
 * Keeps a registry of satellite agents keyed by hash for one master agent and fans jobs out to
 * them. Registering and unregistering change a ConcurrentDictionary and raise the connect or
 * disconnect event only when the dictionary actually changed. Two timers start in the constructor
 * and fire at once, then every one and every five minutes, but both callbacks return early until
 * StartAsync sets _isActive. StopAsync clears the flag and disposes the timers, so after a stop
 * the timers no longer fire even if StartAsync runs again. The heartbeat check removes satellites
 * silent for more than five minutes, and ExecuteSwarmJobAsync runs one task per satellite and
 * counts the results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Runtime.SwarmManagement;

/// <summary>
/// Modern swarm controller for managing multiple agents
/// Elevates agents to "master" status for swarm management
/// </summary>
public class SwarmController
{
    /// <summary>
    /// A concurrent map, because the timer callbacks, the swarm job tasks and callers of the
    /// register methods can use it at the same time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SatelliteAgentInfo> _satellites = new();
    private readonly IConfigurationRoot _configuration;
    private readonly string _masterAgentHash;
    private readonly Timer _heartbeatTimer;
    private readonly Timer _satelliteDiscoveryTimer;
    /// <summary>
    /// Gates both timer callbacks; StartAsync sets it to true and StopAsync sets it to false.
    /// </summary>
    private bool _isActive = false;
    
    public bool IsActive => _isActive;
    public int SatelliteCount => _satellites.Count;
    
    // Events
    public event Action<string>? OnSatelliteConnected;
    public event Action<string>? OnSatelliteDisconnected;
    public event Action<string, string>? OnSatelliteMessage;
    
    public SwarmController(string masterAgentHash, IConfigurationRoot configuration)
    {
        _masterAgentHash = masterAgentHash;
        // The timers created below begin ticking here, before StartAsync, so their first ticks
        // normally find _isActive false and do nothing.
        _configuration = configuration;
        
        // Start heartbeat timer
        _heartbeatTimer = new Timer(CheckSatelliteHeartbeats, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        
        // Start satellite discovery timer
        _satelliteDiscoveryTimer = new Timer(DiscoverSatellites, null, TimeSpan.Zero, TimeSpan.FromMinutes(5));
    }
    
    /// <summary>
    /// Start the swarm controller
    /// </summary>
    public async Task StartAsync()
    {
        LoggingHelper<SwarmController>.LogInformation($"Starting SwarmController for master agent {_masterAgentHash}");
        // Set before the initial discovery so that timer ticks arriving from now on are no longer
        // skipped.
        _isActive = true;
        
        // Initial satellite discovery
        await DiscoverSatellitesAsync();
        
        LoggingHelper<SwarmController>.LogInformation($"SwarmController started with {SatelliteCount} satellites");
    }
    
    /// <summary>
    /// Stop the swarm controller
    /// </summary>
    public async Task StopAsync()
    {
        LoggingHelper<SwarmController>.LogInformation($"Stopping SwarmController");
        _isActive = false;
        
        // Timer.Dispose does not wait for a callback that is already running, but that callback
        // has already passed its _isActive check.
        _heartbeatTimer?.Dispose();
        _satelliteDiscoveryTimer?.Dispose();
        
        LoggingHelper<SwarmController>.LogInformation($"SwarmController stopped");
    }
    
    /// <summary>
    /// Register a satellite agent
    /// </summary>
    public async Task<bool> RegisterSatelliteAsync(string satelliteHash, SatelliteAgentInfo info)
    {
        // TryAdd fails for a hash that is already present; the existing info is kept, no event is
        // raised and false is returned.
        if (_satellites.TryAdd(satelliteHash, info))
        {
            LoggingHelper<SwarmController>.LogInformation($"Registered satellite agent: {satelliteHash}");
            OnSatelliteConnected?.Invoke(satelliteHash);
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Unregister a satellite agent
    /// </summary>
    public async Task<bool> UnregisterSatelliteAsync(string satelliteHash)
    {
        // TryRemove succeeds only once per entry, so when the heartbeat check and an explicit
        // unregister race, OnSatelliteDisconnected is raised once.
        if (_satellites.TryRemove(satelliteHash, out _))
        {
            LoggingHelper<SwarmController>.LogInformation($"Unregistered satellite agent: {satelliteHash}");
            OnSatelliteDisconnected?.Invoke(satelliteHash);
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Execute a job across the swarm
    /// </summary>
    public async Task<SwarmExecutionResult> ExecuteSwarmJobAsync(SwarmJobDefinition jobDefinition)
    {
        LoggingHelper<SwarmController>.LogInformation($"Executing swarm job: {jobDefinition.JobName} across {SatelliteCount} satellites");
        
        var results = new ConcurrentDictionary<string, JobExecutionResult>();
        var tasks = new List<Task>();
        
        // Each iteration gets its own satellite variable, so every task captures the right key;
        // enumerating the concurrent map tolerates registrations made during the loop.
        foreach (var satellite in _satellites)
        {
            var task = Task.Run(async () =>
            {
                try
                {
                    var result = await ExecuteJobOnSatelliteAsync(satellite.Key, jobDefinition);
                    results[satellite.Key] = result;
                }
                catch (Exception ex)
                {
                    // Turning an exception into a failed entry keeps one satellite's error from
                    // faulting Task.WhenAll and hiding the other results.
                    results[satellite.Key] = new JobExecutionResult
                    {
                        Success = false,
                        ErrorMessage = ex.Message
                    };
                }
            });
            
            tasks.Add(task);
        }
        
        await Task.WhenAll(tasks);
        
        // Example: with three satellites where one task throws, this gives 2 successful and 1
        // failed.
        var successCount = results.Values.Count(r => r.Success);
        var failureCount = results.Values.Count(r => !r.Success);
        
        LoggingHelper<SwarmController>.LogInformation($"Swarm job completed: {successCount} successful, {failureCount} failed");
        
        // TotalSatellites is read again after the tasks finish, so it can differ from successes
        // plus failures if satellites joined or left meanwhile; ExecutionTime is the completion
        // timestamp, not a duration.
        return new SwarmExecutionResult
        {
            JobName = jobDefinition.JobName,
            TotalSatellites = SatelliteCount,
            SuccessfulExecutions = successCount,
            FailedExecutions = failureCount,
            SatelliteResults = results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
            ExecutionTime = DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// Execute a job on a specific satellite
    /// </summary>
    private async Task<JobExecutionResult> ExecuteJobOnSatelliteAsync(string satelliteHash, SwarmJobDefinition jobDefinition)
    {
        try
        {
            // RequireAllSatellites from the definition is not copied into the message.
            var message = new SwarmJobMessage
            {
                JobName = jobDefinition.JobName,
                Parameters = jobDefinition.Parameters,
                Timeout = jobDefinition.Timeout
            };
            
            // Returns success with empty output for any satellite hash.
            return new JobExecutionResult
            {
                Success = true,
                OutputData = new Dictionary<string, object>()
            };
        }
        catch (Exception ex)
        {
            return new JobExecutionResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
    
    /// <summary>
    /// Check satellite heartbeats
    /// </summary>
    private void CheckSatelliteHeartbeats(object? state)
    {
        // Skipped until StartAsync has run, which covers the first tick fired from the
        // constructor.
        if (!_isActive) return;
        
        var now = DateTime.UtcNow;
        var disconnectedSatellites = new List<string>();
        
        foreach (var satellite in _satellites)
        {
            // A satellite whose LastHeartbeat is six minutes old is collected here; because the
            // check runs every minute, a silent satellite is dropped between five and six minutes
            // after its last heartbeat.
            if (now - satellite.Value.LastHeartbeat > TimeSpan.FromMinutes(5))
            {
                disconnectedSatellites.Add(satellite.Key);
            }
        }
        
        foreach (var satelliteHash in disconnectedSatellites)
        {
            // The returned task is not awaited; with no await inside, the removal and event
            // complete during the call.
            UnregisterSatelliteAsync(satelliteHash);
        }
    }
    
    /// <summary>
    /// Discover satellite agents
    /// </summary>
    private async void DiscoverSatellites(object? state)
    {
        // An async void timer callback; it depends on DiscoverSatellitesAsync catching its own
        // exceptions, since any exception escaping here would be unhandled.
        if (!_isActive) return;
        
        await DiscoverSatellitesAsync();
    }
    
    /// <summary>
    /// Perform satellite discovery
    /// </summary>
    private async Task DiscoverSatellitesAsync()
    {
        try
        {
            // Only logs the current satellite count; it adds no satellites.
            LoggingHelper<SwarmController>.LogInformation($"Satellite discovery completed. Total satellites: {SatelliteCount}");
        }
        catch (Exception ex)
        {
            LoggingHelper<SwarmController>.LogError($"Error during satellite discovery: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Get swarm status
    /// </summary>
    public SwarmStatus GetSwarmStatus()
    {
        // Active and inactive counts come from each entry's IsActive flag, not from heartbeat age;
        // Satellites is a new dictionary holding the same SatelliteAgentInfo objects, and
        // LastDiscovery is the time of the query.
        return new SwarmStatus
        {
            MasterAgentHash = _masterAgentHash,
            TotalSatellites = SatelliteCount,
            ActiveSatellites = _satellites.Count(s => s.Value.IsActive),
            InactiveSatellites = _satellites.Count(s => !s.Value.IsActive),
            LastDiscovery = DateTime.UtcNow,
            Satellites = _satellites.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
        };
    }
}

/// <summary>
/// Information about a satellite agent
/// </summary>
public class SatelliteAgentInfo
{
    public string AgentHash { get; set; } = string.Empty;
    public string AgentName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the creation time, and the controller reads it but never updates it, so an entry
    /// that is never refreshed is dropped by the heartbeat check about five to six minutes after
    /// creation.
    /// </summary>
    public DateTime LastHeartbeat { get; set; } = DateTime.UtcNow;
    public bool IsActive { get; set; } = true;
    public List<string> ManagedDevices { get; set; } = new();
    public Dictionary<string, object> Capabilities { get; set; } = new();
}

/// <summary>
/// Definition for a job to be executed across the swarm
/// </summary>
public class SwarmJobDefinition
{
    public string JobName { get; set; } = string.Empty;
    public Dictionary<string, string> Parameters { get; set; } = new();
    /// <summary>
    /// Copied into SwarmJobMessage.Timeout when a job is sent to a satellite.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);
    public bool RequireAllSatellites { get; set; } = false;
}

/// <summary>
/// Result of swarm job execution
/// </summary>
public class SwarmExecutionResult
{
    public string JobName { get; set; } = string.Empty;
    public int TotalSatellites { get; set; }
    public int SuccessfulExecutions { get; set; }
    public int FailedExecutions { get; set; }
    public Dictionary<string, JobExecutionResult> SatelliteResults { get; set; } = new();
    /// <summary>
    /// Set to the moment the swarm job finished, not to how long it ran.
    /// </summary>
    public DateTime ExecutionTime { get; set; }
}

/// <summary>
/// Result of job execution on a satellite
/// </summary>
public class JobExecutionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// A duration, unlike SwarmExecutionResult.ExecutionTime, which is a timestamp.
    /// </summary>
    public TimeSpan ExecutionTime { get; set; }
    public Dictionary<string, object> OutputData { get; set; } = new();
}

/// <summary>
/// Status of the swarm
/// </summary>
public class SwarmStatus
{
    public string MasterAgentHash { get; set; } = string.Empty;
    public int TotalSatellites { get; set; }
    public int ActiveSatellites { get; set; }
    public int InactiveSatellites { get; set; }
    public DateTime LastDiscovery { get; set; }
    public Dictionary<string, SatelliteAgentInfo> Satellites { get; set; } = new();
}

/// <summary>
/// Message for swarm job execution
/// </summary>
public class SwarmJobMessage
{
    public string JobName { get; set; } = string.Empty;
    public Dictionary<string, string> Parameters { get; set; } = new();
    public TimeSpan Timeout { get; set; }
}
