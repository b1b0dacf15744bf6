using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    /// <summary>
    /// Example sharding job that demonstrates fragmentation for data sending.
    /// </summary>
    public class AgentDataSenderShardingExampleJob : BaseJobSharding
    {
        /// <summary>
        /// The target, data type and interval are re-read from Parameters on every run, so these
        /// fields only hold the values from the latest read.
        /// </summary>
        private string _targetAgentHash;
        private string _dataType;
        private int _sendIntervalSeconds;
        /// <summary>
        /// DateTime.MinValue makes the first traditional run send at once, because the elapsed time
        /// since it far exceeds any interval.
        /// </summary>
        private DateTime _lastSendTime;
        private int _messageCount;

        // Shard information for synchronization
        private int ShardIndex => 0;
        /// <summary>
        /// These are fixed at index 0 of 1, so every fragment context and log line reports shard 0
        /// and the generated range is always 0 to 1000.
        /// </summary>
        private int ShardCount => 1;
        

        /// <summary>
        /// Constructor for AgentDataSenderShardingExampleJob with agent context and cache service
        /// </summary>
        /// <param name="agentHash">Unique hash identifier for this agent instance</param>
        /// <param name="configuration">Application configuration</param>
        /// <param name="cacheService">Cache service for sharding coordination</param>
        public AgentDataSenderShardingExampleJob(string agentHash, IConfigurationRoot configuration, ICacheService cacheService)
            : base(agentHash, configuration, cacheService)
        {
            // Both constructors set the same start state. A field added here must also be set in
            // the other constructor.
            Name = "AgentDataSenderShardingExampleJob";
            _lastSendTime = DateTime.MinValue;
            _messageCount = 0;
        }

        /// <summary>
        /// Backward compatibility constructor with agent context but no cache service
        /// </summary>
        /// <param name="agentHash">Unique hash identifier for this agent instance</param>
        /// <param name="configuration">Application configuration</param>
        public AgentDataSenderShardingExampleJob(
            string agentHash,
            IConfigurationRoot configuration)
            : base(agentHash, configuration, new FileCacheService(null, true))
        {
            Name = "AgentDataSenderShardingExampleJob";
            _lastSendTime = DateTime.MinValue;
            _messageCount = 0;
        }

        /// <summary>
        /// One fragment is registered, so Fragments.Count in the log is 1 unless the base class
        /// adds more.
        /// </summary>
        protected override void RegisterDefaultFragments()
        {
            // Register a fragment that generates sample data to send
            AddFragment(new DataGenerationFragment());
            LoggingHelper<AgentDataSenderShardingExampleJob>.LogInformation($"Registered {Fragments.Count} fragments for AgentDataSenderShardingExampleJob", enablePersistence: true);
        }

        /// <summary>
        /// The shard keys are set only when Parameters is non-null. Without them the fragment reads
        /// its default of 0 for both index and count.
        /// </summary>
        protected override FragmentContext CreateFragmentContext()
        {
            var context = base.CreateFragmentContext();

            // Add job-specific shared data
            context.SetSharedData("original_agent_hash", AgentHash);
            context.SetSharedData("job_start_time", DateTime.UtcNow);

            if (Parameters != null)
            {
                // An empty target is passed through unchanged here. The skip check for an empty
                // target happens later, when results are sent.
                context.SetSharedData("target_agent_hash", Parameters.GetValueOrDefault("target_agent_hash", ""));
                context.SetSharedData("data_type", Parameters.GetValueOrDefault("data_type", "sharded_data"));
                context.SetSharedData("shard_index", ShardIndex);
                context.SetSharedData("shard_count", ShardCount);
            }

            return context;
        }

        public override async Task Tick()
        {
            LoggingHelper<AgentDataSenderShardingExampleJob>.LogInformation($"AgentDataSenderShardingExampleJob starting execution (Sharding enabled: {ShouldEnableSharding()})", enablePersistence: true);

            // This check runs after the log line, so a skipped overlapping tick still logs
            // "starting execution".
            if (IsRunning)
                return;

            // StartTick is paired with EndTick in the finally block, so IsRunning is cleared even
            // when execution throws.
            StartTick();

            try
            {
                // Initialize sharding
                InitializeSharding();

                // Check if we should use sharding
                if (ShouldEnableSharding())
                {
                    // Execute using sharding
                    var success = await ExecuteWithShardingAsync();
                    // A failed sharded run falls back to a direct send in the same tick. The
                    // interval check in ExecuteTraditionalJobAsync still applies to that send.
                    if (!success)
                    {
                        LoggingHelper<AgentDataSenderShardingExampleJob>.LogWarning($"Sharded execution failed, falling back to traditional execution", enablePersistence: true);
                        await ExecuteTraditionalJobAsync();
                    }
                }
                else
                {
                    // Execute traditionally
                    await ExecuteTraditionalJobAsync();
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed so that a single bad tick does not stop the scheduler.
                // Unlike the other log calls, this one is not persisted.
                LoggingHelper<AgentDataSenderShardingExampleJob>.LogError($"Error in AgentDataSenderShardingExampleJob: {ex.Message}");
            }
            finally
            {
                EndTick();
            }
        }

        protected override async Task ExecuteTraditionalJobAsync()
        {
            try
            {
                _targetAgentHash = Parameters?.GetValueOrDefault("target_agent_hash", "");
                _dataType = Parameters?.GetValueOrDefault("data_type", "sharded_data");
                // A non-numeric interval makes int.Parse throw, and the catch below turns that
                // into a logged error with no send. An interval of 0 or less means the job sends
                // on every tick.
                _sendIntervalSeconds = int.Parse(Parameters?.GetValueOrDefault("send_interval_seconds", "30") ?? "30");

                if (string.IsNullOrEmpty(_targetAgentHash))
                {
                    LoggingHelper<AgentDataSenderShardingExampleJob>.LogWarning("⚠️ No target_agent_hash configured. Skipping data send.", enablePersistence: true);
                    return;
                }

                // The interval throttle applies only to this direct path. _lastSendTime advances
                // only after a successful send, so failures are retried on the next tick.
                if ((DateTime.UtcNow - _lastSendTime).TotalSeconds < _sendIntervalSeconds)
                {
                    return;
                }

                LoggingHelper<AgentDataSenderShardingExampleJob>.LogInformation(
                    $"📤 [Traditional] Sending {_dataType} to agent {_targetAgentHash[..Math.Min(8, _targetAgentHash.Length)]}...", enablePersistence: true);

                // message_number is taken from the count before the increment, so it matches the
                // "Message #" that is logged on success.
                var data = GenerateExampleData("traditional", 0, 1);

                var success = await AgentCommunicationHelper.SendDataToAgentAsync(
                    AgentHash,
                    _targetAgentHash,
                    _dataType,
                    data);

                if (success)
                {
                    _messageCount++;
                    _lastSendTime = DateTime.UtcNow;
                    LoggingHelper<AgentDataSenderShardingExampleJob>.LogInformation(
                        $"✅ [Traditional] Data sent successfully (Message #{_messageCount})", enablePersistence: true);
                }
                else
                {
                    LoggingHelper<AgentDataSenderShardingExampleJob>.LogError(
                        $"❌ [Traditional] Failed to send data to agent", enablePersistence: true);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataSenderShardingExampleJob>.LogError($"Error in traditional execution: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the fragments and sends their output to the target agent.
        /// </summary>
        protected override async Task<bool> ExecuteWithShardingAsync()
        {
            var result = await ExecuteShardsAsync();
            await ProcessFragmentResultsAsync(result.FragmentResults);
            return result.TotalFragmentCount > 0 && result.AllFragmentsSucceeded;
        }

        /// <summary>
        /// Each successful, non-empty fragment result is sent as its own message. These sends
        /// neither check nor update _lastSendTime.
        /// </summary>
        private async Task ProcessFragmentResultsAsync(List<FragmentResult> results)
        {
            try
            {
                // Aggregate data from all fragments
                _targetAgentHash = Parameters?.GetValueOrDefault("target_agent_hash", "");
                _dataType = Parameters?.GetValueOrDefault("data_type", "sharded_data");

                if (string.IsNullOrEmpty(_targetAgentHash))
                {
                    LoggingHelper<AgentDataSenderShardingExampleJob>.LogWarning("⚠️ No target_agent_hash configured. Skipping data send.", enablePersistence: true);
                    return;
                }

                // Failed or empty results are skipped silently. An empty results list sends
                // nothing.
                foreach (var result in results)
                {
                    if (result.Success && result.OutputData.Count > 0)
                    {
                        LoggingHelper<AgentDataSenderShardingExampleJob>.LogInformation(
                            $"📤 [Shard {ShardIndex}] Sending fragment data to {_targetAgentHash[..Math.Min(8, _targetAgentHash.Length)]}...", enablePersistence: true);

                        // Send data with shard information
                        var success = await AgentCommunicationHelper.SendDataToAgentAsync(
                            AgentHash,
                            _targetAgentHash,
                            _dataType,
                            result.OutputData);

                        if (success)
                        {
                            _messageCount++;
                            LoggingHelper<AgentDataSenderShardingExampleJob>.LogInformation(
                                $"✅ [Shard {ShardIndex}] Fragment data sent successfully (Message #{_messageCount})", enablePersistence: true);
                        }
                        else
                        {
                            LoggingHelper<AgentDataSenderShardingExampleJob>.LogError(
                                $"❌ [Shard {ShardIndex}] Failed to send fragment data", enablePersistence: true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataSenderShardingExampleJob>.LogError($"Error processing fragment results: {ex.Message}");
            }
        }

        /// <summary>
        /// Generate example data for testing with shard information
        /// </summary>
        /// <param name="mode">Execution mode (traditional or sharded)</param>
        /// <param name="shardIndex">Current shard index</param>
        /// <param name="shardCount">Total number of shards</param>
        /// <returns>Dictionary containing example data</returns>
        private Dictionary<string, object> GenerateExampleData(string mode, int shardIndex, int shardCount)
        {
            return new Dictionary<string, object>
            {
                ["timestamp"] = DateTime.UtcNow,
                ["sender_agent"] = AgentHash[..Math.Min(8, AgentHash.Length)],
                ["message_number"] = _messageCount + 1,
                ["data_type"] = _dataType,
                ["execution_mode"] = mode,
                ["shard_index"] = shardIndex,
                ["shard_count"] = shardCount,
                ["sample_value"] = new Random().Next(1, 1000),
                ["status"] = "active",
                ["metadata"] = new Dictionary<string, object>
                {
                    ["job_name"] = Name,
                    ["shard_info"] = $"Shard {shardIndex} of {shardCount}",
                    ["uptime_seconds"] = (DateTime.UtcNow - _lastSendTime).TotalSeconds
                }
            };
        }

        #region Fragment Definitions

        /// <summary>
        /// Fragment that generates sample data to send with sharding awareness
        /// </summary>
        private class DataGenerationFragment : BaseFragmentCommand
        {
            /// <summary>
            /// A new GUID is made for each fragment instance, so the id differs on every
            /// registration.
            /// </summary>
            public override string FragmentId { get; } = $"data_generation_{Guid.NewGuid():N}";
            public override FragmentType Type => FragmentType.Data;

            public override async Task<bool> CanExecuteAsync(FragmentContext context)
            {
                await Task.Delay(1);
                return true; // This fragment can execute in any shard
            }

            public override bool CanExecuteOnAgent(string agentHash)
            {
                // Allow data generation on any agent
                return true;
            }

            public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
            {
                try
                {
                    // Get shard information from context
                    var shardIndex = context.GetSharedData<int>("shard_index", 0);
                    // A missing shard_count reads as 0, so the shard_info text can read "of 0"
                    // when Parameters was null.
                    var shardCount = context.GetSharedData<int>("shard_count", 0);
                    var dataType = context.GetSharedData<string>("data_type") ?? "sharded_data";

                    LoggingHelper<DataGenerationFragment>.LogInformation($"🔧 [Shard {shardIndex}] Generating data for fragment {FragmentId}", enablePersistence: true);

                    // Simulate data generation work
                    await Task.Delay(100);

                    // Generate sample data with shard information
                    var outputData = new Dictionary<string, object>
                    {
                        ["fragment_id"] = FragmentId,
                        ["shard_index"] = shardIndex,
                        ["shard_count"] = shardCount,
                        ["data_type"] = dataType,
                        ["timestamp"] = DateTime.UtcNow,
                        ["execution_agent"] = context.AgentHash[..Math.Min(8, context.AgentHash.Length)],
                        ["shard_data"] = new
                        {
                            shard_id = $"shard_{shardIndex}",
                            total_shards = shardCount,
                            range_start = shardIndex * 1000,
                            range_end = (shardIndex + 1) * 1000,
                            sample_values = GenerateShardData(shardIndex, 10)
                        }
                    };

                    LoggingHelper<DataGenerationFragment>.LogInformation($"✅ [Shard {shardIndex}] Fragment data generated successfully", enablePersistence: true);

                    // The reported duration is the fixed 100 ms of the simulated delay, not the
                    // measured time.
                    return FragmentResult.CreateSuccess(FragmentId, outputData, TimeSpan.FromMilliseconds(100), context.AgentHash);
                }
                catch (Exception ex)
                {
                    LoggingHelper<DataGenerationFragment>.LogError($"Error in DataGenerationFragment: {ex.Message}", enablePersistence: true);
                    // On failure, the agent hash is passed as an empty string instead of
                    // context.AgentHash.
                    return FragmentResult.CreateFailure(FragmentId, ex.Message, TimeSpan.Zero, "");
                }
            }

            /// <summary>
            /// Generate sample data specific to the shard
            /// </summary>
            /// <param name="shardIndex">Current shard index</param>
            /// <param name="count">Number of data points to generate</param>
            /// <returns>List of sample values for this shard</returns>
            private List<int> GenerateShardData(int shardIndex, int count)
            {
                // Seeding with the shard index makes each shard produce the same ten values on
                // every run. For example, shard 0 always gives the same list within 0 to 999.
                var random = new Random(shardIndex); // Use shard index as seed for reproducible data
                var data = new List<int>();

                for (int i = 0; i < count; i++)
                {
                    // Generate values in the shard's range
                    data.Add(random.Next(shardIndex * 1000, (shardIndex + 1) * 1000));
                }

                return data;
            }
        }

        #endregion
    }
}
