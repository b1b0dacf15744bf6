using BRIBERIX.Core.Agent.Runtime.SwarmManagement;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Runtime;

/// <summary>
/// Base class for jobs that support swarm coordination and distributed execution
/// </summary>

public abstract class BaseJobSwarming : BaseJobSharding
{
    /// <summary>
    /// List of device types this job can operate on
    /// </summary>
    protected abstract List<string> SupportedDeviceTypes { get; }
    
    /// <summary>
    /// Swarm controller for distributed execution
    /// </summary>
    protected SwarmController? SwarmController { get; private set; }
    
    /// <summary>
    /// Enable distributed execution across swarm satellites
    /// </summary>
    protected bool UseSwarmCoordination { get; set; } = false;
    
    /// <summary>
    /// Maximum number of devices to assign to each satellite per job execution
    /// </summary>
    protected virtual int MaxDevicesPerSatellite => 10;

    protected BaseJobSwarming(string agentHash, IConfigurationRoot configuration, ICacheService cacheService)
        : base(agentHash, configuration, cacheService)
    {
    }

    /// <summary>
    /// Without a cache service a MemoryCacheService is built for this job.
    /// </summary>
    protected BaseJobSwarming(string agentHash, IConfigurationRoot configuration)
        : this(agentHash, configuration, new MemoryCacheService())
    {
    }

    /// <summary>
    /// Also starts the swarm controller, once, when ShouldEnableSwarmCoordination allows it.
    /// </summary>
    protected override void InitializeSharding()
    {
        base.InitializeSharding();
        if (SwarmController == null && ShouldEnableSwarmCoordination())
        {
            SwarmController = new SwarmController(AgentHash, Configuration);
            _ = SwarmController.StartAsync();
            UseSwarmCoordination = true;
        }
    }

    /// <summary>
    /// A running swarm controller also routes the job through ExecuteWithShardingAsync.
    /// </summary>
    protected override bool ShouldEnableSharding()
    {
        return (UseSwarmCoordination && SwarmController != null) || base.ShouldEnableSharding();
    }

    /// <summary>
    /// This hides base.ShouldStop rather than overriding it, so the swarm shutdown below runs only
    /// when the property is set through a BaseJobSwarming-typed reference. Setting it through a
    /// base-class reference changes only the flag.
    /// </summary>
    public new bool ShouldStop 
    { 
        get => base.ShouldStop; 
        set 
        { 
            base.ShouldStop = value;
            if (value) 
            {
                LoggingHelper<BaseJobSwarming>.LogInformation($"IMMEDIATE STOP: BaseSwarmJob {Name} ShouldStop set to true", false);
                
                // Immediately stop swarm operations if we have a swarm controller
                if (SwarmController != null)
                {
                    LoggingHelper<BaseJobSwarming>.LogInformation($"IMMEDIATE STOP: Initiating swarm controller cleanup for job {Name}", false);
                    // Fire-and-forget, so the setter returns at once. Any error surfaces only in
                    // the log, never to the caller that set the flag.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await ForceStopSwarmOperationsAsync();
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<BaseJobSwarming>.LogError($"IMMEDIATE STOP: Error stopping swarm operations: {ex.Message}", false);
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Force stops all swarm operations immediately
    /// </summary>
    private async Task ForceStopSwarmOperationsAsync()
    {
        try
        {
            if (SwarmController != null)
            {
                // Clearing UseSwarmCoordination is all the stop does. Both
                // ExecuteWithShardingAsync and the check after discovery read it, so later runs
                // take the traditional path.
                LoggingHelper<BaseJobSwarming>.LogInformation($"IMMEDIATE STOP: Forcing stop of swarm operations for job {Name}", false);
                
                // Disable swarm coordination so execution falls back to traditional sharding
                UseSwarmCoordination = false;
                
                await Task.Delay(1000);
                
                LoggingHelper<BaseJobSwarming>.LogInformation($"IMMEDIATE STOP: Swarm operations stopped for job {Name}", false);
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseJobSwarming>.LogError($"IMMEDIATE STOP: Error in ForceStopSwarmOperationsAsync: {ex.Message}", false);
        }
    }
    
    /// <summary>
    /// Determines if this job should use swarm coordination based on configuration and device discovery
    /// </summary>
    protected virtual bool ShouldEnableSwarmCoordination()
    {
        // Check if swarming mode is enabled and agent is in swarm mode
        var isSwarmingEnabled = bool.TryParse(Configuration["SwarmManagement:Enabled"], out var swarmEnabled) && swarmEnabled;
        // All three gates must pass: Enabled parses as true, AgentMode is exactly "Master" or
        // "Satellite" (case-sensitive), and the job's "use_swarm" parameter parses as true. A
        // missing or unparsable value at any step gives false.
        if (!isSwarmingEnabled)
            return false;
            
        // A missing AgentMode becomes "Standard", which fails the check below.
        var agentMode = Configuration["SwarmManagement:AgentMode"] ?? "Standard";
        if (agentMode != "Master" && agentMode != "Satellite")
            return false;
            
        // Check if job is configured to use swarm coordination
        if (Parameters?.ContainsKey("use_swarm") == true)
        {
            return bool.TryParse(Parameters["use_swarm"], out var useSwarm) && useSwarm;
        }
        
        return false; // Default to traditional execution
    }

    /// <summary>
    /// Swarm execution needs both the flag and a controller. The traditional path always reports
    /// true here, whatever it did.
    /// </summary>
    protected override async Task<bool> ExecuteWithShardingAsync()
    {
        if (UseSwarmCoordination && SwarmController != null)
        {
            return await ExecuteWithSwarmCoordinationAsync();
        }
        
        // Fallback to traditional sharding
        await ExecuteTraditionalJobAsync();
        return true;
    }

    /// <summary>
    /// Executes job using swarm coordination across multiple satellites
    /// </summary>
    protected virtual async Task<bool> ExecuteWithSwarmCoordinationAsync()
    {
        // Return value: false when stopped, on an exception, or when no satellite succeeded. True
        // when execution fell back to the traditional path.
        try
        {
            // Check if we should stop early
            if (ShouldStop)
            {
                LoggingHelper<BaseJobSwarming>.LogInformation($"Swarm job {Name} stopping before execution due to ShouldStop signal", false);
                return false;
            }

            // ShouldStop is checked again after each await, because a stop can arrive while
            // discovery or the swarm call is in progress.
            LoggingHelper<BaseJobSwarming>.LogInformation($"Executing swarm job {Name} across {SwarmController?.SatelliteCount ?? 0} satellites", false);

            // Discover devices that need this job
            var deviceMap = await DiscoverDevicesAcrossSwarmAsync();
            
            // Check again after discovery
            if (ShouldStop)
            {
                LoggingHelper<BaseJobSwarming>.LogInformation($"Swarm job {Name} stopping after device discovery due to ShouldStop signal", false);
                return false;
            }
            
            // An empty map also comes back when there is no controller or discovery threw, so both
            // cases end up on the traditional path.
            if (!deviceMap.Any())
            {
                LoggingHelper<BaseJobSwarming>.LogWarning("No devices found across swarm, falling back to traditional execution");
                if (!ShouldStop)
                {
                    await ExecuteTraditionalJobAsync();
                }
                return true;
            }

            // If swarm coordination is disabled or stop requested, fall back to traditional execution
            if (!UseSwarmCoordination || ShouldStop)
            {
                LoggingHelper<BaseJobSwarming>.LogInformation($"Swarm coordination disabled or stop requested for job {Name}, falling back to traditional execution");
                if (!ShouldStop)
                {
                    await ExecuteTraditionalJobAsync();
                }
                return true;
            }

            // Create swarm job definition
            var jobDefinition = CreateSwarmJobDefinition(deviceMap);
            
            // Execute across swarm
            var result = await SwarmController.ExecuteSwarmJobAsync(jobDefinition);
            
            // Check if we should stop before processing results
            if (ShouldStop)
            {
                LoggingHelper<BaseJobSwarming>.LogInformation($"Swarm job {Name} stopping before result processing due to ShouldStop signal", false);
                return false;
            }
            
            // Process results
            await ProcessSwarmResultsAsync(result);
            
            LoggingHelper<BaseJobSwarming>.LogInformation($"Swarm job {Name} completed: {result.SuccessfulExecutions} successful, {result.FailedExecutions} failed");
            // Partial success counts as success: one successful satellite is enough to return
            // true.
            return result.SuccessfulExecutions > 0;
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseJobSwarming>.LogError($"Error executing swarm job {Name}: {ex.Message}");
            
            // The fallback runs only if no stop was requested. The method still returns false even
            // when the fallback completes.
            if (!ShouldStop)
            {
                // Fallback to traditional sharding on error
                await ExecuteTraditionalJobAsync();
            }
            return false;
        }
    }

    /// <summary>
    /// Discovers devices across the swarm that this job should process
    /// </summary>
    protected virtual async Task<Dictionary<string, List<string>>> DiscoverDevicesAcrossSwarmAsync()
    {
        // Keys are satellite hashes. A satellite appears only if at least one of its devices
        // passed IsDeviceSupported, so no value list is empty.
        var deviceMap = new Dictionary<string, List<string>>();
        
        try
        {
            if (SwarmController == null)
                return deviceMap;

            // Get swarm status to find connected satellites
            var swarmStatus = SwarmController.GetSwarmStatus();
            
            // For each satellite, determine if it has suitable devices
            foreach (var (satelliteHash, satelliteInfo) in swarmStatus.Satellites)
            {
                // Filter devices based on job requirements
                var supportedDevices = satelliteInfo.ManagedDevices
                    .Where(deviceId => IsDeviceSupported(deviceId))
                    .ToList();
                
                if (supportedDevices.Any())
                {
                    deviceMap[satelliteHash] = supportedDevices;
                }
            }
            
            LoggingHelper<BaseJobSwarming>.LogInformation($"Discovered {deviceMap.Values.Sum(d => d.Count)} supported devices across {deviceMap.Count} satellites");
        }
        catch (Exception ex)
        {
            // If an exception occurs, satellites already added stay in the map, so the caller may
            // get a partial result.
            LoggingHelper<BaseJobSwarming>.LogError($"Error discovering devices across swarm: {ex.Message}");
        }
        
        return deviceMap;
    }

    /// <summary>
    /// Checks if a device is supported by this job
    /// </summary>
    protected virtual bool IsDeviceSupported(string deviceId)
    {
        // Substring match, not equality, ignoring case. For example, type "cam" matches device
        // "Webcam-01".
        return SupportedDeviceTypes.Any(type => 
            deviceId.Contains(type, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates a swarm job definition for distributed execution
    /// </summary>
    protected virtual SwarmJobDefinition CreateSwarmJobDefinition(Dictionary<string, List<string>> deviceMap)
    {
        return new SwarmJobDefinition
        {
            JobName = Name,
            Parameters = Parameters ?? [],
            Timeout = TimeSpan.FromMinutes(5), // Default timeout
            RequireAllSatellites = false // Allow partial success
        };
    }

    /// <summary>
    /// Processes results from swarm execution
    /// </summary>
    protected virtual async Task ProcessSwarmResultsAsync(SwarmExecutionResult result)
    {
        try
        {
            LoggingHelper<BaseJobSwarming>.LogInformation($"Swarm job {Name} completed with {result.SuccessfulExecutions} successful and {result.FailedExecutions} failed executions");
            
            // Process individual satellite results
            foreach (var (satelliteHash, jobResult) in result.SatelliteResults)
            {
                if (jobResult.Success)
                {
                    LoggingHelper<BaseJobSwarming>.LogInformation($"Satellite {satelliteHash} completed job {Name} successfully");
                    
                    // Process successful results here
                    await ProcessSuccessfulSatelliteResultAsync(satelliteHash, jobResult);
                }
                else
                {
                    LoggingHelper<BaseJobSwarming>.LogWarning($"Satellite {satelliteHash} failed job {Name}: {jobResult.ErrorMessage}");
                    
                    // Handle failures here
                    await ProcessFailedSatelliteResultAsync(satelliteHash, jobResult);
                }
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseJobSwarming>.LogError($"Error processing swarm results: {ex.Message}");
        }
    }

    /// <summary>
    /// Processes successful results from a satellite (override in derived classes)
    /// </summary>
    protected virtual async Task ProcessSuccessfulSatelliteResultAsync(string satelliteHash, JobExecutionResult result)
    {
        // Override in derived classes to handle successful results
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Processes failures from a satellite (override in derived classes)
    /// </summary>
    protected virtual async Task ProcessFailedSatelliteResultAsync(string satelliteHash, JobExecutionResult result)
    {
        // Override in derived classes to handle failures
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Gets swarm job execution statistics
    /// </summary>
    public virtual object GetSwarmStatus()
    {
        return new
        {
            // Include traditional sharding status
            ShardingStatus = GetShardingStatus(),
            UseSwarmCoordination,
            SwarmControllerActive = SwarmController?.IsActive ?? false,
            ConnectedSatellites = SwarmController?.SatelliteCount ?? 0,
            SupportedDeviceTypes,
            MaxDevicesPerSatellite
        };
    }

    public override void Dispose()
    {
        // Setting ShouldStop first runs the hiding setter, which also starts a background stop
        // while the controller is still set.
        try
        {
            LoggingHelper<BaseJobSwarming>.LogInformation($"Disposing swarm job {Name}", false);
            
            // Ensure immediate stop
            ShouldStop = true;
            UseSwarmCoordination = false;
            
            // Clean up swarm resources
            if (SwarmController != null)
            {
                LoggingHelper<BaseJobSwarming>.LogInformation($"Cleaning up swarm controller for job {Name}", false);
                
                // Force stop any ongoing swarm operations
                try
                {
                    // Use a timeout to prevent hanging during disposal
                    ForceStopSwarmOperationsAsync().Wait(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    LoggingHelper<BaseJobSwarming>.LogError($"Error stopping swarm operations during disposal: {ex.Message}", false);
                }
                
                // Once this is null, later ShouldStop sets skip the swarm cleanup, and execution
                // can no longer take the swarm path.
                SwarmController = null;
            }
            
            LoggingHelper<BaseJobSwarming>.LogInformation($"Disposed swarm resources for job {Name}", false);
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseJobSwarming>.LogError($"Error during BaseSwarmJob disposal: {ex.Message}", false);
        }
        finally
        {
            // Call base disposal
            base.Dispose();
        }
    }
}
