/*
 * Runs a long-lived receiver job that subscribes to agent data-received and data-requested events,
 * counts incoming messages per data type, and answers requests with a status dictionary. On each
 * loop pass it either runs sharded fragment execution through the base class or does a traditional
 * wait. Tick parses parameters, subscribes the handlers on its first successful pass only, calls
 * InitializeSharding, then loops until ShouldStop with fixed delays between passes. The event
 * handlers and LogStatistics share the two per-type dictionaries, whose keys are created only at
 * subscription time. CreateFragmentContext hands shard values and the count dictionary to the
 * nested DataProcessingFragment, and Dispose removes the handlers.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.Events;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    /// <summary>
    /// Example job that receives data from other agents with sharding capabilities
    /// Useful for distributed data collection and aggregation across multiple agents
    /// Inherits from BaseJobSharding for job fragmentation across multiple agents
    /// </summary>
    public class AgentDataReceiverShardingExampleJob : BaseJobSharding
    {
        /// <summary>
        /// Data types parsed from the "data_types" parameter; reassigned on every Tick and read by
        /// SetupEventSubscriptions and Dispose.
        /// </summary>
        private List<string> _subscribedDataTypes;
        private bool _logReceivedData;
        /// <summary>
        /// Per-type message counters; keys exist only for types added in SetupEventSubscriptions,
        /// so OnDataReceived ignores any other type.
        /// </summary>
        private Dictionary<string, int> _messageCountByType;
        /// <summary>
        /// Per-type time of the last received message; DateTime.MinValue marks a type that has
        /// never received anything, and LogStatistics prints it as "Never".
        /// </summary>
        private Dictionary<string, DateTime> _lastReceivedByType;
        /// <summary>
        /// Prevents subscribing the handlers twice across Ticks and tells Dispose whether there is
        /// anything to unsubscribe.
        /// </summary>
        private bool _subscriptionsSetup;

        /// <summary>
        /// Fixed at 0, so every "[Shard n]" log tag and the shard fields in GenerateResponseData
        /// report shard 0.
        /// </summary>
        private int ShardIndex
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Fixed at 1; OnDataReceived uses it as a modulus, and any integer modulo 1 is 0, which
        /// always equals ShardIndex.
        /// </summary>
        private int ShardCount
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Both constructors set the same initial state, so a change to one must be mirrored in the
        /// other.
        /// </summary>
        public AgentDataReceiverShardingExampleJob(string agentHash, IConfigurationRoot configuration, ICacheService cacheService)
            : base(agentHash, configuration, cacheService)
        {
            Name = "AgentDataReceiverShardingExampleJob";
            _messageCountByType = new Dictionary<string, int>();
            _lastReceivedByType = new Dictionary<string, DateTime>();
            _subscriptionsSetup = false;
        }

        /// <summary>
        /// Overloaded constructor that creates a default FileCacheService
        /// </summary>
        public AgentDataReceiverShardingExampleJob(string agentHash, IConfigurationRoot configuration)
            : base(agentHash, configuration, new FileCacheService())
        {
            // This overload builds a new FileCacheService for each instance; the rest of its setup
            // matches the other constructor.
            Name = "AgentDataReceiverShardingExampleJob";
            _messageCountByType = new Dictionary<string, int>();
            _lastReceivedByType = new Dictionary<string, DateTime>();
            _subscriptionsSetup = false;
        }

        #region Fragment Registration

        /// <summary>
        /// Adds a single DataProcessingFragment; Fragments.Count is read after the add, so the
        /// logged number includes it.
        /// </summary>
        protected override void RegisterDefaultFragments()
        {
            AddFragment(new DataProcessingFragment());

            LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                $"Registered {Fragments.Count} fragments for AgentDataReceiverShardingExampleJob",
                showInConsole: true);
        }

        /// <summary>
        /// Extends the base context with the values that DataProcessingFragment reads by key.
        /// </summary>
        protected override FragmentContext CreateFragmentContext()
        {
            var context = base.CreateFragmentContext();

            context.SetSharedData("original_agent_hash", AgentHash);
            context.SetSharedData("job_start_time", DateTime.UtcNow);

            // Shard values and counts are added only when Parameters is non-null; otherwise the
            // fragment falls back to its own defaults, shard_count 0 and no counts, giving
            // messages_processed 0.
            if (Parameters != null)
            {
                context.SetSharedData("shard_index", 0); // Default value
                context.SetSharedData("shard_count", 1); // Default value
                // The dictionary reference is handed over here, not a snapshot of its values taken
                // at this point.
                context.SetSharedData("message_counts", _messageCountByType);
            }

            return context;
        }

        #endregion Fragment Registration

        /// <summary>
        /// Holds the job in a receive loop for as long as ShouldStop is false; the actual receiving
        /// happens in the event handlers registered on the first successful pass.
        /// </summary>
        public override async Task Tick()
        {
            // The start message is logged before the IsRunning check, so an overlapping call that
            // returns immediately still writes it.
            LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                $"AgentDataReceiverShardingExampleJob starting execution (Shard {ShardIndex}/{ShardCount})",
                showInConsole: true);

            // A Tick that arrives while another is running returns without touching any state;
            // StartTick and EndTick bracket everything after this point.
            if (IsRunning)
                return;

            StartTick();

            try
            {
                // Parse parameters
                var dataTypesParam = Parameters?.GetValueOrDefault("data_types", "sharded_data") ?? "sharded_data";
                // Parameters are re-parsed on every Tick. Subscriptions still come from the first
                // Tick's list, but Dispose unsubscribes using whatever list the latest Tick left.
                // Empty entries are kept: "a,,b" yields "a", "" and "b". If Parameters is null,
                // the default "sharded_data" is used.
                _subscribedDataTypes = dataTypesParam.Split(',')
                    .Select(t => t.Trim())
                    .ToList();

                // bool.Parse accepts only "true" or "false" (case-insensitive); any other value
                // throws, the outer catch logs it, and the Tick ends before subscriptions or the
                // loop start.
                _logReceivedData = bool.Parse(Parameters?.GetValueOrDefault("log_received_data", "true") ?? "true");

                // Setup event subscriptions (only once)
                if (!_subscriptionsSetup)
                {
                    // The flag is set only after this call returns, so if subscribing throws
                    // partway, the next Tick subscribes the earlier types again.
                    SetupEventSubscriptions();
                    _subscriptionsSetup = true;
                }

                // Runs on every Tick, after the subscriptions and before the loop that may call
                // ExecuteWithShardingAsync.
                InitializeSharding();

                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    "📨 Entering continuous receive loop - waiting for data from other agents",
                    showInConsole: true);

                // Keep job alive indefinitely - wait for incoming events and process them
                while (!ShouldStop)
                {
                    try
                    {
                        if (ShouldStop)
                        {
                            LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                                "ShouldStop detected - exiting receive loop",
                                showInConsole: true);
                            break;
                        }

                        // ShouldEnableSharding picks the mode for each pass. Pacing is 100 ms
                        // after a successful sharded run, 500 ms after a failed one or a
                        // traditional pass, and 1000 ms after an exception.
                        if (ShouldEnableSharding())
                        {
                            bool success = await ExecuteWithShardingAsync();
                            if (!success)
                            {
                                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogWarning(
                                    "Sharded execution not ready, backing off",
                                    showInConsole: true);
                                await Task.Delay(500);
                            }
                            else
                            {
                                // Small delay even with successful execution to prevent tight loop
                                await Task.Delay(100);
                            }
                        }
                        else
                        {
                            await ExecuteTraditionalJobAsync();
                            await Task.Delay(500); // Longer delay for traditional receive loop
                        }

                        // Statistics are logged once per pass, so at the shortest delay they can
                        // appear several times a second whenever counters exist.
                        LogStatistics();
                    }
                    catch (Exception loopEx)
                    {
                        // A failing pass is logged and the loop continues after a one-second
                        // pause, so a single bad iteration does not end the Tick.
                        LoggingHelper<AgentDataReceiverShardingExampleJob>.LogError(
                            $"Loop iteration error: {loopEx.Message}",
                            showInConsole: false);
                        await Task.Delay(1000); // Wait longer after error
                    }
                }

                // The total covers only the subscribed types, because those are the only keys that
                // exist in the dictionary.
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    $"📨 AgentDataReceiverShardingExampleJob stopped - received {_messageCountByType.Values.Sum()} total messages",
                    showInConsole: true);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogError(
                    $"Error in AgentDataReceiverShardingExampleJob: {ex.Message}",
                    showInConsole: false);
            }
            finally
            {
                // EndTick runs on every exit path, including a bool.Parse failure and a normal
                // stop.
                EndTick();
            }
        }

        /// <summary>
        /// In traditional mode the receiving is done by the event handlers, so this pass only logs
        /// and yields; the pacing delay lives in Tick.
        /// </summary>
        protected override async Task ExecuteTraditionalJobAsync()
        {
            try
            {
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    $"📨 [Traditional] Monitoring for incoming data...",
                    showInConsole: true);

                // In traditional mode, just wait a bit (job stays alive)
                await Task.Delay(1);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogError(
                    $"Error in traditional execution: {ex.Message}",
                    showInConsole: false);
            }
        }

        #region Event Handling

        /// <summary>
        /// Depends on Tick having set _subscribedDataTypes first. Each entry has its counter reset
        /// to 0 and its last-received time set to MinValue; a repeated entry such as "a,a" is
        /// subscribed once per occurrence.
        /// </summary>
        private void SetupEventSubscriptions()
        {
            LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                $"📨 [Shard {ShardIndex}] Setting up subscriptions for data types: {string.Join(", ", _subscribedDataTypes)}",
                showInConsole: true);

            foreach (string dataType in _subscribedDataTypes)
            {
                AgentCommunicationEventManager.Instance.SubscribeToDataReceived(dataType, OnDataReceived);
                _messageCountByType[dataType] = 0;
                _lastReceivedByType[dataType] = DateTime.MinValue;

                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    $"✅ [Shard {ShardIndex}] Subscribed to data type: {dataType}",
                    showInConsole: true);
            }

            // Also subscribe to data requests (for data provider functionality)
            foreach (string dataType in _subscribedDataTypes)
            {
                // Request subscriptions are added in a second pass over the same list, after all
                // the receive handlers are registered.
                AgentCommunicationEventManager.Instance.SubscribeToDataRequested(dataType, OnDataRequested);
            }

            LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                $"✅ [Shard {ShardIndex}] Event subscriptions setup complete",
                showInConsole: true);
        }

        /// <summary>
        /// Updates the counters, checks shard ownership, optionally logs the payload, then
        /// dispatches to ProcessReceivedData. Any exception, for example from a null sender hash or
        /// a non-numeric shard_index, is logged and the remaining steps are skipped.
        /// </summary>
        private void OnDataReceived(object sender, AgentDataReceivedEventArgs e)
        {
            try
            {
                // The sender hash is cut to at most 8 characters: a 64-character hash shows its
                // first 8, while "abc" is shown unchanged.
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    $"📨 [Shard {ShardIndex}] Data received - Type: {e.DataType}, From: {e.SenderAgentHash.Substring(0, Math.Min(8, e.SenderAgentHash.Length))}...",
                    showInConsole: true);

                // Update statistics
                if (_messageCountByType.ContainsKey(e.DataType))
                {
                    // Types that are not already keys are neither counted nor timestamped, since
                    // the keys are created only at subscription.
                    _messageCountByType[e.DataType]++;
                    _lastReceivedByType[e.DataType] = e.ReceivedAt;
                }

                // Check if data has sharding information
                if (e.Data.ContainsKey("shard_index"))
                {
                    // Convert.ToInt32 accepts numeric values and numeric strings such as "3";
                    // anything else throws into the catch below.
                    int dataShardIndex = Convert.ToInt32(e.Data["shard_index"]);
                    // With ShardCount 1 and ShardIndex 0, a value such as 7 gives 7 % 1 = 0, so
                    // this branch is always taken; the data is processed whichever branch logs.
                    if (dataShardIndex % ShardCount == ShardIndex)
                    {
                        LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                            $"📨 [Shard {ShardIndex}] Data belongs to this shard (data shard: {dataShardIndex})",
                            showInConsole: true);
                    }
                    else
                    {
                        LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                            $"📨 [Shard {ShardIndex}] Data belongs to different shard (data shard: {dataShardIndex}), processing anyway",
                            showInConsole: true);
                    }
                }

                // Log data payload if enabled
                if (_logReceivedData)
                {
                    // Serializes the whole payload as indented JSON with Json.NET, gated by the
                    // "log_received_data" parameter.
                    LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                        $"📨 [Shard {ShardIndex}] Data payload: {Newtonsoft.Json.JsonConvert.SerializeObject(e.Data, Newtonsoft.Json.Formatting.Indented)}",
                        showInConsole: true);
                }

                // Process the received data
                ProcessReceivedData(e);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogError(
                    $"Error in OnDataReceived: {ex.Message}",
                    showInConsole: false);
            }
        }

        /// <summary>
        /// Answers a request by filling ResponseData and setting Handled on the event args; if
        /// GenerateResponseData throws, neither is set.
        /// </summary>
        private void OnDataRequested(object sender, AgentDataRequestedEventArgs e)
        {
            try
            {
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    $"📥 [Shard {ShardIndex}] Data requested - Type: {e.DataType}, From: {e.RequesterAgentHash.Substring(0, Math.Min(8, e.RequesterAgentHash.Length))}...",
                    showInConsole: true);

                // Provide response data (agent as data provider)
                e.ResponseData = GenerateResponseData(e.DataType);
                e.Handled = true;

                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    $"✅ [Shard {ShardIndex}] Provided data for request: {e.DataType}",
                    showInConsole: true);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogError(
                    $"Error in OnDataRequested: {ex.Message}",
                    showInConsole: false);
            }
        }

        #endregion Event Handling

        #region Data Processing

        /// <summary>
        /// Only "sharded_data" gets dedicated handling; every other type is just logged.
        /// </summary>
        private void ProcessReceivedData(AgentDataReceivedEventArgs e)
        {
            // Example data processing based on type
            switch (e.DataType)
            {
                case "sharded_data":
                    ProcessShardedData(e.Data);
                    break;

                default:
                    LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                        $"📨 [Shard {ShardIndex}] Received data type: {e.DataType}",
                        showInConsole: true);
                    break;
            }
        }

        /// <summary>
        /// Checks only that a "shard_data" key is present; its value is never read.
        /// </summary>
        private void ProcessShardedData(Dictionary<string, object> data)
        {
            // Example: Process sharded data
            if (data.ContainsKey("shard_data"))
            {
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    $"📊 [Shard {ShardIndex}] Processing shard data",
                    showInConsole: true);
            }
        }

        /// <summary>
        /// Builds the reply from the current counters: for a type that has never received anything,
        /// messages_received is 0 and last_received is DateTime.MinValue. With ShardIndex 0, the
        /// nested object reads shard_range "shard_0" and data_range "0-1000".
        /// </summary>
        private object GenerateResponseData(string dataType)
        {
            // Generate response data when other agents request data
            return new Dictionary<string, object>
            {
                ["data_type"] = dataType,
                ["timestamp"] = DateTime.UtcNow,
                ["provider_agent"] = AgentHash.Substring(0, Math.Min(8, AgentHash.Length)),
                ["shard_index"] = ShardIndex,
                ["shard_count"] = ShardCount,
                ["messages_received"] = _messageCountByType.GetValueOrDefault(dataType, 0),
                ["last_received"] = _lastReceivedByType.GetValueOrDefault(dataType, DateTime.MinValue),
                ["status"] = "active",
                ["shard_specific_data"] = new
                {
                    shard_range = $"shard_{ShardIndex}",
                    total_shards = ShardCount,
                    data_range = $"{ShardIndex * 1000}-{(ShardIndex + 1) * 1000}"
                }
            };
        }

        #endregion Data Processing

        #region Statistics

        /// <summary>
        /// Logs nothing until at least one type has been subscribed; after that it logs a total
        /// line plus one line per type.
        /// </summary>
        private void LogStatistics()
        {
            if (_messageCountByType.Any())
            {
                int totalMessages = _messageCountByType.Values.Sum();
                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    $"📊 [Shard {ShardIndex}] Statistics - Total messages received: {totalMessages}",
                    showInConsole: true);

                foreach (var kvp in _messageCountByType)
                {
                    var dataType = kvp.Key;
                    var count = kvp.Value;
                    var lastReceived = _lastReceivedByType.GetValueOrDefault(dataType, DateTime.MinValue);
                    // Elapsed time is rounded to one decimal, so a message received 2.46 s ago
                    // prints as "2.5s ago".
                    var timeSinceLast = lastReceived == DateTime.MinValue ? "Never" : $"{(DateTime.UtcNow - lastReceived).TotalSeconds:F1}s ago";

                    LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                        $"📊 [Shard {ShardIndex}]   {dataType}: {count} messages (Last: {timeSinceLast})",
                        showInConsole: true);
                }
            }
        }

        #endregion Statistics

        /// <summary>
        /// Unsubscribes both handlers for each type in the current list, then disposes the base
        /// class.
        /// </summary>
        public override void Dispose()
        {
            // Unsubscribe from events
            if (_subscriptionsSetup)
            {
                foreach (string dataType in _subscribedDataTypes)
                {
                    AgentCommunicationEventManager.Instance.UnsubscribeFromDataReceived(dataType, OnDataReceived);
                    AgentCommunicationEventManager.Instance.UnsubscribeFromDataRequested(dataType, OnDataRequested);
                }

                LoggingHelper<AgentDataReceiverShardingExampleJob>.LogInformation(
                    $"🧹 [Shard {ShardIndex}] Unsubscribed from all events",
                    showInConsole: true);
            }

            base.Dispose();
        }

        #region Example Fragment Implementation

        /// <summary>
        /// Example fragment for processing received data
        /// </summary>
        private class DataProcessingFragment : BaseFragmentCommand
        {
            /// <summary>
            /// The ID is generated once per instance: "data_processing_" followed by the 32 hex
            /// digits of the "N" Guid format.
            /// </summary>
            public override string FragmentId { get; } = $"data_processing_{Guid.NewGuid():N}";
            public override FragmentType Type => FragmentType.CPU;

            /// <summary>
            /// Always reports ready after a 1 ms yield, and CanExecuteOnAgent likewise accepts any
            /// agent.
            /// </summary>
            public override async Task<bool> CanExecuteAsync(FragmentContext context)
            {
                await Task.Delay(1);
                return true;
            }

            public override bool CanExecuteOnAgent(string agentHash)
            {
                return true;
            }

            public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
            {
                try
                {
                    // Falls back to 0, 0 and null when CreateFragmentContext skipped these keys
                    // because Parameters was null.
                    int shardIndex = context.GetSharedData<int>("shard_index", 0);
                    int shardCount = context.GetSharedData<int>("shard_count", 0);
                    var messageCounts = context.GetSharedData<Dictionary<string, int>>("message_counts", null);

                    LoggingHelper<DataProcessingFragment>.LogInformation(
                        $"🔧 [Shard {shardIndex}] Processing data in fragment {FragmentId}",
                        showInConsole: true);

                    // Simulated processing work
                    await Task.Delay(100);

                    var result = new Dictionary<string, object>
                    {
                        ["fragment_id"] = FragmentId,
                        ["shard_index"] = shardIndex,
                        ["shard_count"] = shardCount,
                        ["timestamp"] = DateTime.UtcNow,
                        ["execution_agent"] = context.AgentHash.Substring(0, Math.Min(8, context.AgentHash.Length)),
                        ["processing_results"] = new
                        {
                            shard_processed = $"shard_{shardIndex}",
                            messages_processed = messageCounts?.Values.Sum() ?? 0,
                            status = "complete"
                        }
                    };

                    LoggingHelper<DataProcessingFragment>.LogInformation(
                        $"✅ [Shard {shardIndex}] Fragment processing complete",
                        showInConsole: true);

                    // The duration is reported as a fixed 100 ms matching the simulated delay, not
                    // a measured time.
                    return FragmentResult.CreateSuccess(FragmentId, result, TimeSpan.FromMilliseconds(100), context.AgentHash);
                }
                catch (Exception ex)
                {
                    LoggingHelper<DataProcessingFragment>.LogError(
                        $"Error in DataProcessingFragment: {ex.Message}",
                        showInConsole: true);
                    // A failure reports zero duration and an empty agent hash.
                    return FragmentResult.CreateFailure(FragmentId, ex.Message, TimeSpan.Zero, "");
                }
            }
        }

        #endregion Example Fragment Implementation
    }
}
