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
    /// Example swarm job that demonstrates distributed data collection across multiple agents.
    /// </summary>
    public class AgentDataSenderSwarmExampleJob : BaseJobSwarming
    {
        /// <summary>
        /// These fields are re-read from Parameters on every run and keep only the values from the
        /// latest read.
        /// </summary>
        private string _targetAgentHash;
        private string _dataType;
        private int _sendIntervalSeconds;
        /// <summary>
        /// MinValue lets the first direct send pass the interval check at once.
        /// </summary>
        private DateTime _lastSendTime;
        private int _messageCount;

        // Shard information for synchronization
        private int ShardIndex => 0;
        private int ShardCount => 1;

        /// <summary>
        /// Constructor for AgentDataSenderSwarmExampleJob with agent context and cache service
        /// </summary>
        /// <param name="agentHash">Unique hash identifier for this agent instance</param>
        /// <param name="configuration">Application configuration</param>
        /// <param name="cacheService">Cache service for sharding coordination</param>
        public AgentDataSenderSwarmExampleJob(string agentHash, IConfigurationRoot configuration, ICacheService cacheService)
            : base(agentHash, configuration, cacheService)
        {
            Name = "AgentDataSenderSwarmExampleJob";
            _lastSendTime = DateTime.MinValue;
            _messageCount = 0;
        }

        /// <summary>
        /// Backward compatibility constructor with agent context but no cache service
        /// </summary>
        /// <param name="agentHash">Unique hash identifier for this agent instance</param>
        /// <param name="configuration">Application configuration</param>
        public AgentDataSenderSwarmExampleJob(
            string agentHash,
            IConfigurationRoot configuration)
            : base(agentHash, configuration, new FileCacheService(null, true))
        {
            Name = "AgentDataSenderSwarmExampleJob";
            _lastSendTime = DateTime.MinValue;
            _messageCount = 0;
        }

        /// <summary>
        /// Each access builds a new list. These values are also copied into the generated payload.
        /// </summary>
        protected override List<string> SupportedDeviceTypes => new List<string> { "Scale", "BarcodeScanner", "RFID", "Sensor" };
        protected override int MaxDevicesPerSatellite => 10; // Allow more devices per satellite

        protected override void RegisterDefaultFragments()
        {
            // Register a fragment that generates sample data to send
            AddFragment(new SwarmDataGenerationFragment());
            LoggingHelper<AgentDataSenderSwarmExampleJob>.LogInformation($"Registered {Fragments.Count} fragments for AgentDataSenderSwarmExampleJob", enablePersistence: true);
        }

        protected override FragmentContext CreateFragmentContext()
        {
            var context = base.CreateFragmentContext();

            // Add job-specific shared data
            context.SetSharedData("original_agent_hash", AgentHash);
            context.SetSharedData("job_start_time", DateTime.UtcNow);

            if (Parameters != null)
            {
                context.SetSharedData("target_agent_hash", Parameters.GetValueOrDefault("target_agent_hash", ""));
                context.SetSharedData("data_type", Parameters.GetValueOrDefault("data_type", "swarm_data"));
                context.SetSharedData("use_swarm", UseSwarmCoordination);
            }

            return context;
        }

        public override async Task Tick()
        {
            // UseSwarmCoordination is logged before it is parsed below, so this line shows the
            // value left from the previous tick, or the base default.
            LoggingHelper<AgentDataSenderSwarmExampleJob>.LogInformation($"AgentDataSenderSwarmExampleJob starting execution (Swarm: {UseSwarmCoordination})", enablePersistence: true);
            if (IsRunning)
                return;

            StartTick();

            try
            {
                // Check if swarm coordination is enabled
                UseSwarmCoordination = bool.Parse(Parameters?.GetValueOrDefault("use_swarm", "true") ?? "true");

                // Initialize sharding
                InitializeSharding();

                // Check if we should use sharding
                if (ShouldEnableSharding())
                {
                    // Execute using sharding
                    var success = await ExecuteWithShardingAsync();
                    // A failed sharded run falls back to a direct send in the same tick, and that
                    // send is still subject to the interval throttle.
                    if (!success)
                    {
                        LoggingHelper<AgentDataSenderSwarmExampleJob>.LogWarning($"Sharded execution failed, falling back to traditional execution", enablePersistence: true);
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
                LoggingHelper<AgentDataSenderSwarmExampleJob>.LogError($"Error in AgentDataSenderSwarmExampleJob: {ex.Message}");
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
                _dataType = Parameters?.GetValueOrDefault("data_type", "swarm_data");
                // A non-numeric interval throws and is logged by the catch below. An interval of 0
                // or less sends on every tick.
                _sendIntervalSeconds = int.Parse(Parameters?.GetValueOrDefault("send_interval_seconds", "30") ?? "30");

                if (string.IsNullOrEmpty(_targetAgentHash))
                {
                    LoggingHelper<AgentDataSenderSwarmExampleJob>.LogWarning("⚠️ No target_agent_hash configured. Skipping data send.", enablePersistence: true);
                    return;
                }

                // Only successful sends update _lastSendTime, so a failed send is retried on the
                // next tick without waiting.
                if ((DateTime.UtcNow - _lastSendTime).TotalSeconds < _sendIntervalSeconds)
                {
                    return;
                }

                LoggingHelper<AgentDataSenderSwarmExampleJob>.LogInformation(
                    $"📤 [Swarm] Sending {_dataType} to agent {_targetAgentHash[..Math.Min(8, _targetAgentHash.Length)]}...", enablePersistence: true);

                var data = GenerateSwarmData();

                var success = await AgentCommunicationHelper.SendDataToAgentAsync(
                    AgentHash,
                    _targetAgentHash,
                    _dataType,
                    data);

                if (success)
                {
                    _messageCount++;
                    _lastSendTime = DateTime.UtcNow;
                    LoggingHelper<AgentDataSenderSwarmExampleJob>.LogInformation(
                        $"✅ [Swarm] Data sent successfully (Message #{_messageCount})", enablePersistence: true);
                }
                else
                {
                    LoggingHelper<AgentDataSenderSwarmExampleJob>.LogError(
                        $"❌ [Swarm] Failed to send data to agent", enablePersistence: true);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataSenderSwarmExampleJob>.LogError($"Error in traditional execution: {ex.Message}");
            }
        }

        /// <summary>
        /// With use_swarm and no swarm controller the swarm members' fragments run here and their
        /// aggregated output is sent to the target agent; otherwise the swarm or traditional path
        /// sends.
        /// </summary>
        protected override async Task<bool> ExecuteWithShardingAsync()
        {
            if (!UseSwarmCoordination || SwarmController != null)
                return await base.ExecuteWithShardingAsync();
            var result = await ExecuteShardsAsync();
            await ProcessFragmentResultsAsync(result.FragmentResults);
            return result.TotalFragmentCount > 0 && result.AllFragmentsSucceeded;
        }

        /// <summary>
        /// Unlike the sharding job, this method collects all successful results into one message
        /// rather than sending one message per fragment.
        /// </summary>
        private async Task ProcessFragmentResultsAsync(List<FragmentResult> results)
        {
            try
            {
                // Aggregate data from all fragments across swarm
                _targetAgentHash = Parameters?.GetValueOrDefault("target_agent_hash", "");
                _dataType = Parameters?.GetValueOrDefault("data_type", "swarm_data");

                if (string.IsNullOrEmpty(_targetAgentHash))
                {
                    LoggingHelper<AgentDataSenderSwarmExampleJob>.LogWarning("⚠️ No target_agent_hash configured. Skipping data send.", enablePersistence: true);
                    return;
                }

                // Create aggregated data structure for swarm results
                var aggregatedData = new Dictionary<string, object>
                {
                    ["timestamp"] = DateTime.UtcNow,
                    ["coordinator_agent"] = AgentHash[..Math.Min(8, AgentHash.Length)],
                    ["data_type"] = _dataType,
                    ["swarm_results"] = new List<object>()
                };

                // A typed handle to the list stored in the dictionary. Items added through it
                // appear in aggregatedData.
                var swarmResults = (List<object>)aggregatedData["swarm_results"];

                foreach (var result in results)
                {
                    if (result.Success && result.OutputData.Count > 0)
                    {
                        // Add each successful fragment result to the aggregated data
                        swarmResults.Add(new
                        {
                            fragment_id = result.FragmentId,
                            agent_hash = AgentHash[..Math.Min(8, AgentHash.Length)],
                            execution_time = result.ExecutionTime.TotalMilliseconds,
                            data = result.OutputData
                        });
                    }
                }

                // Send aggregated data if we have results
                if (swarmResults.Count > 0)
                {
                    LoggingHelper<AgentDataSenderSwarmExampleJob>.LogInformation(
                        $"📤 [Swarm] Sending aggregated data from {swarmResults.Count} swarm members to {_targetAgentHash[..Math.Min(8, _targetAgentHash.Length)]}...", enablePersistence: true);

                    var success = await AgentCommunicationHelper.SendDataToAgentAsync(
                        AgentHash,
                        _targetAgentHash,
                        _dataType,
                        aggregatedData);

                    // Only the message count advances here. _lastSendTime is not set, so the
                    // direct path's throttle does not account for aggregated sends.
                    if (success)
                    {
                        _messageCount++;
                        LoggingHelper<AgentDataSenderSwarmExampleJob>.LogInformation(
                            $"✅ [Swarm] Aggregated data sent successfully (Message #{_messageCount})", enablePersistence: true);
                    }
                    else
                    {
                        LoggingHelper<AgentDataSenderSwarmExampleJob>.LogError(
                            $"❌ [Swarm] Failed to send aggregated data", enablePersistence: true);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataSenderSwarmExampleJob>.LogError($"Error processing fragment results: {ex.Message}");
            }
        }

        /// <summary>
        /// Generate swarm-specific data
        /// </summary>
        /// <returns>Dictionary containing swarm-specific data</returns>
        private Dictionary<string, object> GenerateSwarmData()
        {
            return new Dictionary<string, object>
            {
                ["timestamp"] = DateTime.UtcNow,
                ["sender_agent"] = AgentHash[..Math.Min(8, AgentHash.Length)],
                ["message_number"] = _messageCount + 1,
                ["data_type"] = _dataType,
                ["execution_mode"] = "swarm",
                ["use_swarm_coordination"] = UseSwarmCoordination,
                ["supported_device_types"] = SupportedDeviceTypes,
                ["max_devices_per_satellite"] = MaxDevicesPerSatellite,
                ["sample_value"] = new Random().Next(1, 1000),
                ["status"] = "active",
                ["metadata"] = new Dictionary<string, object>
                {
                    ["job_name"] = Name,
                    ["swarm_info"] = "Coordinator agent",
                    ["uptime_seconds"] = (DateTime.UtcNow - _lastSendTime).TotalSeconds
                }
            };
        }

        #region Fragment Definitions

        /// <summary>
        /// Fragment that generates sample data to send as a swarm
        /// </summary>
        private class SwarmDataGenerationFragment : BaseFragmentCommand
        {
            public override string FragmentId { get; } = $"swarm_data_generation_{Guid.NewGuid():N}";
            /// <summary>
            /// Unlike the sharding fragment, this one is marked as the Drone type.
            /// </summary>
            public override FragmentType Type => FragmentType.Drone;

            public override async Task<bool> CanExecuteAsync(FragmentContext context)
            {
                await Task.Delay(1);
                return true; // This fragment can execute in swarm environment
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
                    // Get swarm information from context
                    var useSwarm = context.GetSharedData<bool>("use_swarm", false);
                    var dataType = context.GetSharedData<string>("data_type") ?? "swarm_data";

                    LoggingHelper<SwarmDataGenerationFragment>.LogInformation(
                        $"🔧 [Swarm] Generating data for fragment {FragmentId} on agent {context.AgentHash[..Math.Min(8, context.AgentHash.Length)]}...", enablePersistence: true);

                    // Simulate data generation work
                    await Task.Delay(100);

                    // Generate sample data with swarm information
                    var outputData = new Dictionary<string, object>
                    {
                        ["fragment_id"] = FragmentId,
                        ["data_type"] = dataType,
                        ["timestamp"] = DateTime.UtcNow,
                        ["execution_agent"] = context.AgentHash[..Math.Min(8, context.AgentHash.Length)],
                        ["swarm_member_data"] = new
                        {
                            agent_hash = context.AgentHash[..Math.Min(8, context.AgentHash.Length)],
                            device_readings = GenerateDeviceReadings(),
                            status = "operational",
                            last_update = DateTime.UtcNow
                        }
                    };

                    LoggingHelper<SwarmDataGenerationFragment>.LogInformation(
                        $"✅ [Swarm] Fragment data generated successfully on {context.AgentHash[..Math.Min(8, context.AgentHash.Length)]}...", enablePersistence: true);

                    return FragmentResult.CreateSuccess(FragmentId, outputData, TimeSpan.FromMilliseconds(100), context.AgentHash);
                }
                catch (Exception ex)
                {
                    LoggingHelper<SwarmDataGenerationFragment>.LogError($"Error in SwarmDataGenerationFragment: {ex.Message}", enablePersistence: true);
                    // On failure, the agent hash is passed as an empty string.
                    return FragmentResult.CreateFailure(FragmentId, ex.Message, TimeSpan.Zero, "");
                }
            }

            /// <summary>
            /// Generate sample device readings for swarm member
            /// </summary>
            /// <returns>Dictionary containing device readings</returns>
            private Dictionary<string, object> GenerateDeviceReadings()
            {
                // This generator is unseeded, so readings differ on every call. Each upper bound
                // is exclusive, for example scale_weight falls in 100 to 4999.
                var random = new Random();

                return new Dictionary<string, object>
                {
                    ["scale_weight"] = random.Next(100, 5000),
                    ["barcode_scans"] = random.Next(1, 50),
                    ["rfid_tags"] = random.Next(1, 100),
                    ["sensor_readings"] = random.Next(0, 100),
                };
            }
        }

        #endregion
    }
}
