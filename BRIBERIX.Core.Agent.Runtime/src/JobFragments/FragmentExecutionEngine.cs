using BRIBERIX.Core.Cache;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Runtime.JobFragments;

/// <summary>
/// Simplified local fragment execution engine.
/// Executes fragments locally only and logs results without checking for remote agent results.
/// Caller-agent handles all remote fragment coordination and result integration.
/// </summary>
public class FragmentExecutionEngine
{
    /// <summary>
    /// Runs fragments one at a time on this agent. Each outcome is logged and cached under
    /// fragment_log_{ShardGroupId}_{FragmentId} for one hour. When a job instance with a caller
    /// hash is set, the outcome is also serialized and sent to that caller.
    /// </summary>
    private readonly ICacheService _cacheService;
    private readonly IConfigurationRoot _configuration;
    /// <summary>
    /// Null until SetJobInstance is called. While it is null, results are only logged and cached,
    /// never sent to a caller.
    /// </summary>
    private BaseJobSharding? _jobInstance;

    public FragmentExecutionEngine(ICacheService cacheService, IConfigurationRoot configuration)
    {
        _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>
    /// Set the job instance for WebSocket result sending.
    /// </summary>
    /// <param name="jobInstance">The job instance that contains the WebSocket JobServer connection.</param>
    public void SetJobInstance(BaseJobSharding jobInstance)
    {
        // Replaces any earlier instance, so later fragment runs report through this one.
        _jobInstance = jobInstance;
    }

    /// <summary>
    /// Execute a specific fragment locally.
    /// Simplified version that just logs results without checking remote agents.
    /// </summary>
    /// <param name="fragment">The fragment to execute.</param>
    /// <param name="context">The execution context.</param>
    /// <returns>The fragment execution result.</returns>
    public async Task<FragmentResult> ExecuteFragmentAsync(IJobFragment fragment, FragmentContext context)
    {
        if (fragment == null)
            throw new ArgumentNullException(nameof(fragment));
        
        if (context == null)
            throw new ArgumentNullException(nameof(context));

        // Captured before the try so the failure path below can also report elapsed time.
        var startTime = DateTime.UtcNow;
        
        // Only the null checks above throw to the caller. An exception from the fragment or from
        // sending becomes a failure result, so a FragmentResult is always returned.
        try
        {
            LoggingHelper<FragmentExecutionEngine>.LogInformation($"Executing fragment: {fragment.FragmentId} locally", preventFlood: false);
            
            // Execute the fragment locally
            var result = await fragment.ExecuteAsync(context);
            
            // Set execution metadata
            result.ExecutionTime = DateTime.UtcNow - startTime;
            // ExecutionTime and ExecutingAgentHash are overwritten here, replacing whatever the
            // fragment set. CompletedAt keeps the fragment's own value.
            result.ExecutingAgentHash = context.AgentHash;

            // Share any output data with other fragments
            if (result.Success && result.OutputData != null)
            {
                // Output reaches shared data only on success, so a failed fragment leaves nothing
                // behind for later fragments.
                foreach (var kvp in result.OutputData)
                {
                    context.SetSharedData(kvp.Key, kvp.Value);
                }
            }

            // Log fragment execution results to cache
            await LogFragmentExecution(fragment, result, context);

            // Send result to caller agent via WebSocket
            if (_jobInstance != null)
            {
                // Sending needs both a job instance and a non-empty caller hash. Otherwise the
                // result stays local.
                var callerHash = _jobInstance.GetCallerHash();
                if (!string.IsNullOrEmpty(callerHash))
                {
                    // ExecutionTime is sent as fractional milliseconds, e.g. 1.5 s becomes 1500.
                    // Timestamp is the send time, separate from CompletedAt.
                    var response = new
                    {
                        FragmentId = fragment.FragmentId,
                        ParentJobId = fragment.ParentJobId,
                        Success = result.Success,
                        ExecutionTimeMs = result.ExecutionTime.TotalMilliseconds,
                        ExecutingAgentHash = result.ExecutingAgentHash,
                        CompletedAt = result.CompletedAt,
                        ErrorMessage = result.ErrorMessage,
                        OutputData = result.OutputData,
                        Timestamp = DateTime.UtcNow
                    };

                    var responseJson = JsonConvert.SerializeObject(response);
                    // If this throws after a successful run, the catch below still returns a
                    // failure result for the fragment.
                    fragment.SendResultToCaller(responseJson, callerHash);
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // On this path nothing is cached or sent to the caller, and OutputData stays empty.
            var result = FragmentResult.CreateFailure(fragment.FragmentId, 
                $"Fragment execution failed: {ex.Message}", 
                DateTime.UtcNow - startTime, 
                context.AgentHash);

            LoggingHelper<FragmentExecutionEngine>.LogError($"Fragment {fragment.FragmentId} execution failed: {ex.Message}", preventFlood: false);
            
            return result;
        }
    }

    /// <summary>
    /// Execute multiple fragments locally.
    /// Simplified version that executes all fragments locally regardless of agent hash.
    /// </summary>
    /// <param name="fragments">The fragments to execute.</param>
    /// <param name="context">The execution context.</param>
    /// <returns>The shard execution result.</returns>
    public async Task<ShardExecutionResult> ExecuteFragmentsAsync(List<IJobFragment> fragments, FragmentContext context)
    {
        // Fragments run sequentially in list order. A dependency counts only if it succeeded
        // earlier in this same call, so a required fragment listed after its dependent makes the
        // dependent fail. An empty list returns a result with zero fragments.
        if (fragments == null)
            throw new ArgumentNullException(nameof(fragments));
        
        if (context == null)
            throw new ArgumentNullException(nameof(context));

        var results = new List<FragmentResult>();
        var startTime = DateTime.UtcNow;
        var completedFragments = new List<string>();

        // Get remote agents availability info from context
        var hasRemoteAgents = context.GetSharedData<bool>("has_remote_agents", false);
        // These counts are only logged. Only has_remote_agents changes behavior. Missing keys read
        // as false and 0.
        var availableRemoteAgents = context.GetSharedData<int>("available_remote_agents", 0);
        var localExecutableFragments = context.GetSharedData<int>("local_executable_fragments", 0);
        var remoteOnlyFragments = context.GetSharedData<int>("remote_only_fragments", 0);

        LoggingHelper<FragmentExecutionEngine>.LogInformation($"Starting LOCAL fragment execution for shard group: {context.ShardGroupId} - " +
            $"Remote agents: {hasRemoteAgents} ({availableRemoteAgents}), " +
            $"Local executable: {localExecutableFragments}, Remote only: {remoteOnlyFragments}", preventFlood: false);

        try
        {
            foreach (var fragment in fragments)
            {
                // A null AgentHash is checked as the empty string.
                var canExecuteLocally = fragment.CanExecuteOnAgent(context.AgentHash ?? "");
                
                // Check if this fragment requires remote execution but no remote agents are available
                if (!canExecuteLocally && !hasRemoteAgents)
                {
                    // Fragment cannot execute locally and no remote agents available - fragment fails
                    var result = FragmentResult.CreateFailure(fragment.FragmentId, 
                        $"Fragment requires remote execution but no remote agents are available. Fragment cannot run locally on agent {context.AgentHash?.Substring(0, Math.Min(8, context.AgentHash.Length))}...", 
                        TimeSpan.Zero, 
                        context.AgentHash);
                    
                    // The message above shows at most the first 8 characters of the agent hash. A
                    // 5-character hash appears whole, and a null hash leaves that part empty.
                    results.Add(result);
                    LoggingHelper<FragmentExecutionEngine>.LogWarning($"Fragment {fragment.FragmentId} failed - requires remote execution but no remote agents available", preventFlood: false);
                }
                else
                {
                    // Fragment can execute locally OR remote agents are available
                    // If fragment cannot execute locally but remote agents are available, we still try local execution as fallback
                    
                    if (!canExecuteLocally && hasRemoteAgents)
                    {
                        // Available remote agents do not send the fragment elsewhere. It still
                        // runs locally, and this warning is the only difference.
                        LoggingHelper<FragmentExecutionEngine>.LogWarning($"Fragment {fragment.FragmentId} prefers remote execution but will attempt local execution as fallback", preventFlood: false);
                    }
                    
                    if (AreDependenciesSatisfied(fragment, completedFragments, context))
                    {
                        LoggingHelper<FragmentExecutionEngine>.LogInformation($"Executing fragment {fragment.FragmentId} locally (can execute locally: {canExecuteLocally}, remote agents available: {hasRemoteAgents})", preventFlood: false);
                        
                        var result = await ExecuteFragmentAsync(fragment, context);
                        results.Add(result);
                        
                        if (result.Success)
                        {
                            // Only successes are recorded, so anything depending on a failed or
                            // skipped fragment fails its own dependency check.
                            completedFragments.Add(fragment.FragmentId);
                            LoggingHelper<FragmentExecutionEngine>.LogInformation($"Fragment {fragment.FragmentId} completed successfully locally", preventFlood: false);
                        }
                        else
                        {
                            LoggingHelper<FragmentExecutionEngine>.LogError($"Fragment {fragment.FragmentId} failed during local execution: {result.ErrorMessage}", preventFlood: false);
                        }
                    }
                    else
                    {
                        // Required IDs not yet completed, e.g. required [a, b] with only a done
                        // gives "Missing: b".
                        var missingDeps = GetMissingDependencies(fragment, completedFragments, context);
                        var result = FragmentResult.CreateFailure(fragment.FragmentId, $"Dependencies not satisfied. Missing: {string.Join(", ", missingDeps)}", TimeSpan.Zero, context.AgentHash);
                        results.Add(result);
                        LoggingHelper<FragmentExecutionEngine>.LogWarning($"Fragment {fragment.FragmentId} failed - dependencies not satisfied: {string.Join(", ", missingDeps)}", preventFlood: false);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception here stops the loop, but results gathered so far are still returned.
            // TotalFragmentCount can then be lower than fragments.Count.
            LoggingHelper<FragmentExecutionEngine>.LogError($"Fragment execution engine failed: {ex.Message}", preventFlood: false);
        }

        var totalExecutionTime = DateTime.UtcNow - startTime;
        
        // StartedAt takes the time captured before the loop instead of the property's default.
        var shardResult = new ShardExecutionResult
        {
            FragmentResults = results,
            TotalExecutionTime = totalExecutionTime,
            ShardGroupId = context.ShardGroupId,
            CoordinatingAgentHash = context.AgentHash,
            StartedAt = startTime,
            CompletedAt = DateTime.UtcNow
        };

        // e.g. 3 of 4 succeeded logs "Success: 3/4".
        LoggingHelper<FragmentExecutionEngine>.LogInformation($"Fragment execution completed for shard group: {context.ShardGroupId}. " +
            $"Success: {shardResult.SuccessfulFragmentCount}/{shardResult.TotalFragmentCount}, " +
            $"Time: {totalExecutionTime.TotalMilliseconds}ms", preventFlood: false);

        return shardResult;
    }

    /// <summary>
    /// Check if all fragment dependencies are satisfied.
    /// </summary>
    /// <param name="fragment">The fragment to check.</param>
    /// <param name="completedFragments">List of completed fragment IDs.</param>
    /// <param name="context">The execution context.</param>
    /// <returns>True if all dependencies are satisfied.</returns>
    private bool AreDependenciesSatisfied(IJobFragment fragment, List<string> completedFragments, FragmentContext context)
    {
        // Compares the dependency set held by the context with the IDs completed so far in this
        // call; a required fragment itself needs only those listed before it.
        return GetMissingDependencies(fragment, completedFragments, context).Count == 0;
    }

    /// <summary>
    /// Get missing required dependencies for a fragment.
    /// </summary>
    /// <param name="fragment">The fragment to check.</param>
    /// <param name="completedFragments">List of completed fragment IDs.</param>
    /// <param name="context">The execution context.</param>
    /// <returns>List of missing dependency IDs.</returns>
    private List<string> GetMissingDependencies(IJobFragment fragment, List<string> completedFragments, FragmentContext context)
    {
        // Keeps the order of RequiredFragments. Contains uses exact, case-sensitive string
        // equality. RequiredFragments reads as a chain: for one of its own entries only the
        // entries before it count.
        return context.Dependencies.RequiredFragments.TakeWhile(dep => dep != fragment.FragmentId)
            .Where(dep => !completedFragments.Contains(dep)).ToList();
    }

    /// <summary>
    /// Log fragment execution results to cache for tracking and debugging.
    /// </summary>
    /// <param name="fragment">The executed fragment.</param>
    /// <param name="result">The execution result.</param>
    /// <param name="context">The execution context.</param>
    private async Task LogFragmentExecution(IJobFragment fragment, FragmentResult result, FragmentContext context)
    {
        // Errors here are logged as warnings and swallowed, so a cache failure never turns a
        // successful fragment into a failure.
        try
        {
            // Log execution result
            var logEntry = new
            {
                FragmentId = fragment.FragmentId,
                FragmentType = fragment.Type,
                Success = result.Success,
                ExecutionTimeMs = result.ExecutionTime.TotalMilliseconds,
                AgentHash = context.AgentHash,
                ShardGroupId = context.ShardGroupId,
                JobName = context.JobName,
                JobId = context.JobId,
                ErrorMessage = result.ErrorMessage,
                OutputKeys = result.OutputData?.Keys.ToList()
            };

            // The entry above stores only the output keys, not their values.
            if (result.Success)
            {
                LoggingHelper<FragmentExecutionEngine>.LogInformation($"Fragment {fragment.FragmentId} completed successfully in {result.ExecutionTime.TotalMilliseconds}ms", preventFlood: false);
            }
            else
            {
                LoggingHelper<FragmentExecutionEngine>.LogError($"Fragment {fragment.FragmentId} failed: {result.ErrorMessage}", preventFlood: false);
            }

            // Also store in cache for persistence and correlation with caller-agent results
            var cacheKey = $"fragment_log_{context.ShardGroupId}_{fragment.FragmentId}";
            // The same shard group and fragment ID overwrite the earlier entry, and it expires
            // after one hour.
            await _cacheService.SetAsync(cacheKey, logEntry, TimeSpan.FromHours(1));
        }
        catch (Exception ex)
        {
            LoggingHelper<FragmentExecutionEngine>.LogWarning($"Failed to log fragment execution results for {fragment.FragmentId}: {ex.Message}", preventFlood: false);
        }
    }

    /// <summary>
    /// Register a fragment (no-op in simplified version).
    /// </summary>
    public void RegisterFragment(IJobFragment fragment)
    {
        LoggingHelper<FragmentExecutionEngine>.LogInformation($"RegisterFragment called for {fragment.FragmentId} (no-op in simplified version)", preventFlood: false);
    }

    /// <summary>
    /// Unregister a fragment (no-op in simplified version).
    /// </summary>
    public void UnregisterFragment(string fragmentId)
    {
        LoggingHelper<FragmentExecutionEngine>.LogInformation($"UnregisterFragment called for {fragmentId} (no-op in simplified version)", preventFlood: false);
    }

    /// <summary>
    /// Get a registered fragment (always returns null in simplified version).
    /// </summary>
    public IJobFragment? GetRegisteredFragment(string fragmentId)
    {
        LoggingHelper<FragmentExecutionEngine>.LogInformation($"GetRegisteredFragment called for {fragmentId} (returns null in simplified version)", preventFlood: false);
        // Always null, since this engine keeps no registry.
        return null;
    }

    /// <summary>
    /// Clear all registered fragments (no-op in simplified version).
    /// </summary>
    public void ClearLocalRegisteredFragments()
    {
        LoggingHelper<FragmentExecutionEngine>.LogInformation("ClearLocalRegisteredFragments called (no-op in simplified version)", preventFlood: false);
    }


    /// <summary>
    /// Stop all fragments (no-op in simplified version).
    /// </summary>
    public List<string> StopAllFragmentsInShardGroup(string shardGroupId)
    {
        LoggingHelper<FragmentExecutionEngine>.LogInformation($"StopAllFragmentsInShardGroup called for {shardGroupId} (no-op in simplified version)", preventFlood: false);
        // Always an empty list, since no fragments are tracked to stop.
        return new List<string>();
    }
}
