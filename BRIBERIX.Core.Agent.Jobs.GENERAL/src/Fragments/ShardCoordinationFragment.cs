using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments;

/// <summary>
/// Fragment that demonstrates shard coordination and distributed consensus
/// </summary>
public class ShardCoordinationFragment : IJobFragment
{
    public FragmentType Type => FragmentType.Custom;
    public string FragmentId { get; set; } = string.Empty;
    public string ParentJobId { get; set; } = string.Empty;
    
    private readonly Random _random = new();

    public ShardCoordinationFragment()
    {
        FragmentId = $"shard_coordination_{Guid.NewGuid():N}";
    }

    public async Task<FragmentResult> ExecuteAsync(FragmentContext context)
    {
        var result = new FragmentResult { FragmentId = FragmentId, Success = false };
        
        try
        {
            LoggingHelper<ShardCoordinationFragment>.LogInformation($"Starting shard coordination fragment {FragmentId}");
            
            if (context.CancellationToken.IsCancellationRequested)
            {
                result.ErrorMessage = "Fragment execution was cancelled";
                return result;
            }
            
            // Extract configuration from shared data
            var agentHash = context.GetSharedData<string>("original_agent_hash")?? "";
            // shard_count is read as an int and enable_consensus as a bool, as the jobs write them
            // and as a parameter's text reads. A missing count falls back to 3, a missing flag
            // disables consensus.
            // A negative count makes Enumerable.Range throw during discovery, which ends the
            // fragment with Success = false. A count of zero discovers nothing and also fails.
            var shardCount = context.GetSharedData<int>("shard_count", 3);
            var enableConsensus = context.GetSharedData<bool>("enable_consensus", false);
            
            // Execute shard coordination logic
            var coordinationResults = await ExecuteShardCoordinationAsync(agentHash, shardCount, enableConsensus);
            
            // Store results in output data
            result.OutputData["coordinated_shards"] = coordinationResults.CoordinatedShards;
            result.OutputData["consensus_reached"] = coordinationResults.ConsensusReached;
            result.OutputData["coordination_time_ms"] = coordinationResults.CoordinationTimeMs;
            result.OutputData["load_balance_score"] = coordinationResults.LoadBalanceScore;
            result.OutputData["network_latency_ms"] = coordinationResults.NetworkLatencyMs;
            
            // Success depends only on discovering at least one shard. A failed consensus still
            // counts as a successful run.
            result.Success = coordinationResults.CoordinatedShards > 0;
            
            LoggingHelper<ShardCoordinationFragment>.LogInformation(
                $"Shard coordination fragment {FragmentId} completed. " +
                $"Coordinated {coordinationResults.CoordinatedShards} shards, " +
                $"Consensus: {coordinationResults.ConsensusReached}");
        }
        catch (Exception ex)
        {
            LoggingHelper<ShardCoordinationFragment>.LogError($"Error in shard coordination fragment {FragmentId}: {ex.Message}");
            result.ErrorMessage = ex.Message;
        }
        
        return result;
    }

    public async Task<bool> CanExecuteAsync(FragmentContext context)
    {
        // Check if coordination is properly configured
        var agentHash = context.GetSharedData<string>("original_agent_hash");
        var hasShardCount = context.HasSharedData("shard_count");
        
        await Task.Delay(1); // Minimal async operation
        
        // This only checks that both keys are present.
        return !string.IsNullOrEmpty(agentHash) && hasShardCount;
    }

    public bool CanExecuteOnAgent(string agentHash)
    {
        // Can execute on any agent for shard coordination
        return true;
    }

    /// <summary>
    /// Sends fragment-specific results back to the calling agent using the caller method
    /// </summary>
    /// <param name="jsonResult">Pre-serialized JSON string containing the fragment results</param>
    /// <param name="callerHash">Agent hash to send results to - if null, no sending occurs</param>
    public void SendResultToCaller(string jsonResult, string callerHash = null)
    {
        // A null or empty caller hash means nothing is sent at all.
        if (string.IsNullOrEmpty(callerHash))
            return;
            
        try
        {
            LoggingHelper<ShardCoordinationFragment>.LogInformation($"Sending shard coordination results to caller {callerHash}");
            
            // Send the pre-serialized JSON directly to the caller using the caller method
            var sendRequest = new SendAgentMessageRequest
            {
                AgentHash = callerHash,
                Message = jsonResult,
                Caller = "ShardCoordinationFragment",
                Level = 0,  // Fragment-level result (no level needed)
                Method = "SendResultToCaller"
            };
            
            // Use the HTTP helper to send the message
            HttpHelper.Send(sendRequest).Wait();
        }
        catch (Exception e)
        {
            LoggingHelper<ShardCoordinationFragment>.LogError($"Error sending results to caller {callerHash}: {e.Message}");
            // Don't throw - we want fragment execution to continue even if sending fails
        }
    }

    private async Task<CoordinationResults> ExecuteShardCoordinationAsync(string agentHash, int shardCount, bool enableConsensus)
    {
        var results = new CoordinationResults();
        var startTime = DateTime.UtcNow;
        
        try
        {
            LoggingHelper<ShardCoordinationFragment>.LogInformation($"Starting coordination for {shardCount} shards, consensus: {enableConsensus}");
            
            // Phase 1: Discover available shards
            var discoveredShards = await DiscoverShardsAsync(shardCount);
            results.CoordinatedShards = discoveredShards;
            
            // Phase 2: Perform load balancing
            var loadBalanceScore = await PerformLoadBalancingAsync(discoveredShards);
            results.LoadBalanceScore = loadBalanceScore;
            
            // Phase 3: Consensus coordination (if enabled)
            if (enableConsensus && discoveredShards > 1)
            {
                results.ConsensusReached = await PerformConsensusCoordinationAsync(discoveredShards);
            }
            else
            {
                // Consensus is reported as reached when it is disabled or when one or fewer shards
                // were found. This includes zero shards.
                results.ConsensusReached = true; // No consensus needed for single shard or disabled
            }
            
            // Phase 4: Network coordination
            results.NetworkLatencyMs = await MeasureNetworkLatencyAsync(discoveredShards);
            
            // The elapsed time covers all four phases, including their simulated delays.
            results.CoordinationTimeMs = (DateTime.UtcNow - startTime).TotalMilliseconds;
            
            LoggingHelper<ShardCoordinationFragment>.LogInformation(
                $"Shard coordination completed in {results.CoordinationTimeMs:F2}ms. " +
                $"Load balance score: {results.LoadBalanceScore:F2}%, " +
                $"Network latency: {results.NetworkLatencyMs:F2}ms");
        }
        catch (Exception ex)
        {
            LoggingHelper<ShardCoordinationFragment>.LogError($"Error in shard coordination: {ex.Message}");
            throw;
        }
        
        return results;
    }
    
    private async Task<int> DiscoverShardsAsync(int expectedShardCount)
    {
        LoggingHelper<ShardCoordinationFragment>.LogInformation($"Discovering shards (expecting {expectedShardCount})");
        
        var discoveryTasks = Enumerable.Range(0, expectedShardCount).Select(async shardId =>
        {
            await Task.Delay(_random.Next(50, 200)); // Simulate discovery time
            // Each shard is discovered independently with probability 0.9, so with 3 shards all
            // are found about 73% of the time.
            var discovered = _random.NextDouble() > 0.1; // 90% discovery rate
            
            if (discovered)
            {
                LoggingHelper<ShardCoordinationFragment>.LogInformation($"Discovered shard {shardId}");
            }
            else
            {
                LoggingHelper<ShardCoordinationFragment>.LogWarning($"Failed to discover shard {shardId}");
            }
            
            return discovered;
        });
        
        // The per-shard tasks run concurrently, so discovery takes roughly as long as the slowest
        // delay (under 200 ms), not the sum of all delays.
        var discoveryResults = await Task.WhenAll(discoveryTasks);
        var discoveredCount = discoveryResults.Count(r => r);
        
        LoggingHelper<ShardCoordinationFragment>.LogInformation($"Shard discovery completed: {discoveredCount}/{expectedShardCount} shards found");
        return discoveredCount;
    }
    
    private async Task<double> PerformLoadBalancingAsync(int shardCount)
    {
        // Zero shards returns a score of 0 before Average() is reached, because Average() throws
        // on an empty sequence.
        if (shardCount == 0) return 0;
        
        LoggingHelper<ShardCoordinationFragment>.LogInformation($"Performing load balancing across {shardCount} shards");
        
        var loadBalancingTasks = Enumerable.Range(0, shardCount).Select(async shardId =>
        {
            await Task.Delay(_random.Next(30, 100)); // Simulate load calculation
            var currentLoad = _random.NextDouble() * 100; // 0-100% load
            // The reduced load is clamped at 0, so each sample stays in the range 0 to 100.
            var balancedLoad = Math.Max(0, currentLoad - (_random.NextDouble() * 20)); // Balance down by 0-20%
            
            LoggingHelper<ShardCoordinationFragment>.LogInformation($"Shard {shardId}: Load balanced from {currentLoad:F1}% to {balancedLoad:F1}%");
            return balancedLoad;
        });
        
        var loadResults = await Task.WhenAll(loadBalancingTasks);
        var averageLoad = loadResults.Average();
        
        // Calculate load balance score (lower variance = better balance)
        var variance = loadResults.Select(load => Math.Pow(load - averageLoad, 2)).Average();
        var standardDeviation = Math.Sqrt(variance);
        // The score falls by 2 points per unit of standard deviation and is floored at 0. A
        // standard deviation of 10 gives 80, and one of 50 or more gives 0. A single shard has
        // zero deviation and scores 100.
        var balanceScore = Math.Max(0, 100 - (standardDeviation * 2)); // Score from 0-100
        
        LoggingHelper<ShardCoordinationFragment>.LogInformation(
            $"Load balancing completed. Average load: {averageLoad:F1}%, Balance score: {balanceScore:F1}%");
        
        return Math.Round(balanceScore, 2);
    }
    
    private async Task<bool> PerformConsensusCoordinationAsync(int shardCount)
    {
        LoggingHelper<ShardCoordinationFragment>.LogInformation($"Performing consensus coordination across {shardCount} shards");
        
        var consensusTasks = Enumerable.Range(0, shardCount).Select(async shardId =>
        {
            // Simulate consensus voting process
            await Task.Delay(_random.Next(100, 300));
            
            // Each shard votes on a proposal
            var agrees = _random.NextDouble() > 0.15; // 85% chance of agreement
            
            LoggingHelper<ShardCoordinationFragment>.LogInformation($"Shard {shardId} consensus vote: {(agrees ? "AGREE" : "DISAGREE")}");
            return agrees;
        });
        
        var consensusResults = await Task.WhenAll(consensusTasks);
        var agreementCount = consensusResults.Count(r => r);
        // The required count is rounded up. With 2 shards both must agree, with 3 shards 2 must
        // agree, and with 5 shards 3 must agree.
        var requiredAgreement = (int)Math.Ceiling(shardCount * 0.6); // 60% agreement needed
        
        var consensusReached = agreementCount >= requiredAgreement;
        
        LoggingHelper<ShardCoordinationFragment>.LogInformation(
            $"Consensus coordination completed. Agreement: {agreementCount}/{shardCount} " +
            $"(required: {requiredAgreement}), Consensus: {consensusReached}");
        
        return consensusReached;
    }
    
    private async Task<double> MeasureNetworkLatencyAsync(int shardCount)
    {
        // Zero shards returns 0 because Average() would throw on an empty result.
        if (shardCount == 0) return 0;
        
        LoggingHelper<ShardCoordinationFragment>.LogInformation($"Measuring network latency across {shardCount} shards");
        
        var latencyTasks = Enumerable.Range(0, shardCount).Select(async shardId =>
        {
            // Random.Next excludes its upper bound, so the reported latency falls between 10 and
            // 199 ms.
            var pingTime = _random.Next(10, 200); // 10-200ms typical latency
            // The real wait is capped at 50 ms, while the value reported is the full random
            // figure. The reported latency is therefore not a measured time.
            await Task.Delay(Math.Min(50, pingTime)); // Don't actually delay full ping time
            
            LoggingHelper<ShardCoordinationFragment>.LogInformation($"Shard {shardId} network latency: {pingTime}ms");
            return (double)pingTime;
        });
        
        var latencyResults = await Task.WhenAll(latencyTasks);
        var averageLatency = latencyResults.Average();
        
        LoggingHelper<ShardCoordinationFragment>.LogInformation($"Network latency measurement completed. Average: {averageLatency:F2}ms");
        
        return Math.Round(averageLatency, 2);
    }
    
    /// <summary>
    /// This holds the per-run phase outputs that ExecuteAsync copies into OutputData.
    /// </summary>
    private class CoordinationResults
    {
        public int CoordinatedShards { get; set; }
        public bool ConsensusReached { get; set; }
        public double CoordinationTimeMs { get; set; }
        public double LoadBalanceScore { get; set; }
        public double NetworkLatencyMs { get; set; }
    }
}
