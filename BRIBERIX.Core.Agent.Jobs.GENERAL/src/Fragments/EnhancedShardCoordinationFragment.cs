/*
 * Simulates splitting work into named shards. ExecuteAsync reads a shard count, a strategy name
 * and the originating agent hash from shared data and passes them to PerformEnhancedCoordination.
 * That method waits 100 ms, then picks one of four builders by strategy. Each builder waits 25 ms
 * and returns one name per shard index, and the builders differ only in the name pattern. The
 * shard names are published in the FragmentResult. CanExecuteAsync approves only a positive shard
 * count, while ExecuteAsync substitutes a default of three. SendResultToCaller pushes a JSON
 * result to another agent over HTTP.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Enhanced shard coordination fragment that demonstrates advanced jobshard coordination
    /// and distributed execution for lab group testing
    /// </summary>
    public class EnhancedShardCoordinationFragment : IJobFragment
    {
        public FragmentType Type => FragmentType.Process;
        public string FragmentId { get; set; } = string.Empty;
        public string ParentJobId { get; set; } = string.Empty;

        public EnhancedShardCoordinationFragment()
        {
            FragmentId = $"enhanced_shard_coordination_{Guid.NewGuid():N}";
        }

        public async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Begins as failed, so the cancellation return and the catch path both report Success
            // false without setting it.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<EnhancedShardCoordinationFragment>.LogInformation($"Starting enhanced shard coordination fragment {FragmentId}");

                // Check cancellation token
                if (context.CancellationToken.IsCancellationRequested)
                {
                    // Checked only once, before coordination starts; the later delays run without
                    // observing the token.
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Get shared data from context
                var shardCount = context.GetSharedData<int>("shard_count", 0);
                // A missing strategy becomes round_robin here, and any name the later switch does
                // not recognise is also run as round-robin.
                var coordinationStrategy = context.GetSharedData<string>("coordination_strategy") ?? "round_robin";
                // An empty hash is allowed; shard names then begin with the separator, for example
                // _shard_0.
                var originalAgentHash = context.GetSharedData<string>("original_agent_hash") ?? "";

                if (shardCount <= 0)
                {
                    // Zero or a negative count becomes 3, so ExecuteAsync still produces shards in
                    // a case where CanExecuteAsync returns false.
                    shardCount = 3; // Default shard count
                }

                LoggingHelper<EnhancedShardCoordinationFragment>.LogInformation($"Coordinating {shardCount} shards using {coordinationStrategy} strategy");

                // Perform enhanced shardcoordination
                var coordinationResult = await PerformEnhancedCoordination(shardCount, coordinationStrategy, originalAgentHash);

                // Set result
                result.Success = coordinationResult.Success;
                result.OutputData["coordination_result"] = coordinationResult;
                result.OutputData["shard_count"] = shardCount;
                // The strategy is echoed as given. A request for Adaptive, or for an unrecognised
                // name, is reported under that exact text, even though matching is
                // case-insensitive and unknown names run round-robin.
                result.OutputData["strategy_used"] = coordinationStrategy;
                // The same list instance as the one inside coordination_result, so a change made
                // through either entry shows in both.
                result.OutputData["coordinated_shards"] = coordinationResult.CoordinatedShards;

                if (!coordinationResult.Success)
                {
                    result.ErrorMessage = coordinationResult.Message;
                }

                LoggingHelper<EnhancedShardCoordinationFragment>.LogInformation($"Enhanced shard coordination fragment {FragmentId} completed with result: {coordinationResult.Success}");
            }
            catch (Exception ex)
            {
                LoggingHelper<EnhancedShardCoordinationFragment>.LogError($"Error in enhanced shard coordination fragment {FragmentId}: {ex.Message}");
                // Only exceptions raised outside PerformEnhancedCoordination reach this handler,
                // because that method converts its own failures into a failed CoordinationResult.
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns true only for a positive shard_count; the one-millisecond delay just makes the
        /// check asynchronous.
        /// </summary>
        public async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Check if we have valid shard count
            var shardCount = context.GetSharedData<int>("shard_count", 0);
            
            // Simulate some validation time for condition check
            await Task.Delay(1);
            
            // For testing purposes, always allow execution if shard count is provided
            return shardCount > 0;
        }

        /// <summary>
        /// Accepts every agent hash without inspecting it.
        /// </summary>
        public bool CanExecuteOnAgent(string agentHash)
        {
            // Accept execution on any agent for testing purposes
            return true;
        }

        public void SendResultToCaller(string jsonResult, string callerHash = null)
        {
            // No caller hash means no destination, so the method returns without sending.
            if (string.IsNullOrEmpty(callerHash)) return;

            try
            {
                LoggingHelper<EnhancedShardCoordinationFragment>.LogInformation($"Sending enhanced shard coordination results to caller {callerHash}");
                
                // Wait blocks until the send completes; any failure arrives as an exception that
                // is caught and logged below and never rethrown to the caller.
                HttpHelper.Send(new SendAgentMessageRequest
                {
                    AgentHash = callerHash,
                    Message = jsonResult,
                    Caller = "EnhancedShardCoordinationFragment",
                    Level = 0,
                    Method = "SendResultToCaller"
                }).Wait();
            }
            catch (Exception e)
            {
                LoggingHelper<EnhancedShardCoordinationFragment>.LogError($"Error sending results to caller {callerHash}: {e.Message}");
            }
        }

        /// <summary>
        /// Performs the actual shard coordination based on strategy
        /// </summary>
        private async Task<CoordinationResult> PerformEnhancedCoordination(int shardCount, string strategy, string originalAgentHash)
        {
            try
            {
                LoggingHelper<EnhancedShardCoordinationFragment>.LogInformation($"Performing enhanced coordination for {shardCount} shards using {strategy} strategy");

                // Simulate coordination time
                await Task.Delay(100);

                // Names are matched after lower-casing, so Load_Balanced selects the load-balanced
                // builder, and anything outside the four names uses round-robin. The whole call
                // waits about 100 + 25 = 125 ms.
                var coordinatedShards = strategy.ToLower() switch
                {
                    "round_robin" => await CoordinateRoundRobin(shardCount, originalAgentHash),
                    "load_balanced" => await CoordinateLoadBalanced(shardCount, originalAgentHash),
                    "priority_based" => await CoordinatePriorityBased(shardCount, originalAgentHash),
                    "adaptive" => await CoordinateAdaptive(shardCount, originalAgentHash),
                    _ => await CoordinateRoundRobin(shardCount, originalAgentHash)
                };

                return new CoordinationResult
                {
                    Success = true,
                    Message = $"Enhanced coordination completed successfully using {strategy} strategy",
                    CoordinatedShards = coordinatedShards,
                    Strategy = strategy
                };
            }
            catch (Exception ex)
            {
                LoggingHelper<EnhancedShardCoordinationFragment>.LogError($"Error during enhanced coordination: {ex.Message}");
                // On failure the shard list is empty rather than null, so callers reading
                // coordinated_shards can enumerate it without a null check.
                return new CoordinationResult
                {
                    Success = false,
                    Message = $"Coordination failed: {ex.Message}",
                    CoordinatedShards = new List<string>(),
                    Strategy = strategy
                };
            }
        }

        private async Task<List<string>> CoordinateRoundRobin(int shardCount, string originalAgentHash)
        {
            // Simulate round-robin coordination
            await Task.Delay(25);
            LoggingHelper<EnhancedShardCoordinationFragment>.LogInformation($"Coordinating {shardCount} shards using round-robin strategy");
            
            var shards = new List<string>();
            // Produces indices 0 to shardCount - 1; with hash abc and a count of 3, the names are
            // abc_shard_0, abc_shard_1 and abc_shard_2.
            for (int i = 0; i < shardCount; i++)
            {
                shards.Add($"{originalAgentHash}_shard_{i}");
            }
            
            return shards;
        }

        private async Task<List<string>> CoordinateLoadBalanced(int shardCount, string originalAgentHash)
        {
            // Simulate load-balanced coordination
            await Task.Delay(25);
            LoggingHelper<EnhancedShardCoordinationFragment>.LogInformation($"Coordinating {shardCount} shards using load-balanced strategy");
            
            var shards = new List<string>();
            for (int i = 0; i < shardCount; i++)
            {
                // Same index loop as round-robin with an _lb_ marker added, for example
                // abc_lb_shard_0.
                shards.Add($"{originalAgentHash}_lb_shard_{i}");
            }
            
            return shards;
        }

        private async Task<List<string>> CoordinatePriorityBased(int shardCount, string originalAgentHash)
        {
            // Simulate priority-based coordination
            await Task.Delay(25);
            LoggingHelper<EnhancedShardCoordinationFragment>.LogInformation($"Coordinating {shardCount} shards using priority-based strategy");
            
            var shards = new List<string>();
            for (int i = 0; i < shardCount; i++)
            {
                // Only index 0 is tagged high; with count 3 and hash abc, the list is
                // abc_priority_high_shard_0, abc_priority_normal_shard_1 and
                // abc_priority_normal_shard_2.
                var priority = i == 0 ? "high" : "normal"; // First shard gets high priority
                shards.Add($"{originalAgentHash}_priority_{priority}_shard_{i}");
            }
            
            return shards;
        }

        private async Task<List<string>> CoordinateAdaptive(int shardCount, string originalAgentHash)
        {
            // Simulate adaptive coordination
            await Task.Delay(25);
            LoggingHelper<EnhancedShardCoordinationFragment>.LogInformation($"Coordinating {shardCount} shards using adaptive strategy");
            
            var shards = new List<string>();
            for (int i = 0; i < shardCount; i++)
            {
                // Differs from round-robin only by the _adaptive_ marker in each name.
                shards.Add($"{originalAgentHash}_adaptive_shard_{i}");
            }
            
            return shards;
        }

        /// <summary>
        /// Private result passed from PerformEnhancedCoordination to ExecuteAsync;
        /// CoordinatedShards starts as an empty list, and both paths that build this object assign
        /// a non-null list.
        /// </summary>
        private class CoordinationResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public List<string> CoordinatedShards { get; set; } = new();
            public string Strategy { get; set; } = string.Empty;
        }
    }
}
