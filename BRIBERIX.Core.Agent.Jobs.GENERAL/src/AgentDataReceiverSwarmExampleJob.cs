/*
 * The job subscribes to data-received and data-requested events from
 * AgentCommunicationEventManager for a comma-separated list of data types. It counts incoming
 * messages per type, answers requests with a status dictionary, and logs statistics every five
 * seconds while its monitoring loop runs. Tick parses parameters, sets up the subscriptions once,
 * then either runs sharded execution (falling back to ExecuteTraditionalJobAsync when that returns
 * false) or the monitoring loop directly. The two per-type dictionaries are shared by the event
 * handlers, the statistics loop and GenerateResponseData, and the counts also reach the nested
 * processing fragment through the fragment context. Dispose removes the subscriptions again.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.Events;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    public class AgentDataReceiverSwarmExampleJob : BaseJobSwarming
    {
        // Example shard configuration
        private int ShardIndex => 0;
        private int ShardCount => 1;

        /// <summary>
        /// Data types parsed from the "data_types" parameter on every tick; null until the first
        /// Tick reaches the parsing step.
        /// </summary>
        private List<string> _subscribedDataTypes;
        private bool _logReceivedData;
        /// <summary>
        /// Received-message count per data type. Keys are created at 0 only in
        /// SetupEventSubscriptions, and OnDataReceived increments only existing keys, so a type
        /// that was never subscribed never appears here.
        /// </summary>
        private Dictionary<string, int> _messageCountByType;
        /// <summary>
        /// Timestamp of the last received message per type. DateTime.MinValue marks "never
        /// received", which LogStatistics prints as "Never" and GenerateResponseData reports as is.
        /// </summary>
        private Dictionary<string, DateTime> _lastReceivedByType;
        /// <summary>
        /// Set after the first SetupEventSubscriptions call so handlers are added only once per
        /// instance; Dispose also uses it to decide whether there is anything to unsubscribe.
        /// </summary>
        private bool _subscriptionsSetup;


        public AgentDataReceiverSwarmExampleJob(string agentHash, IConfigurationRoot configuration, ICacheService cacheService)
            : base(agentHash, configuration, cacheService)
        {
            Name = "AgentDataReceiverSwarmExampleJob";
            _messageCountByType = new Dictionary<string, int>();
            _lastReceivedByType = new Dictionary<string, DateTime>();
            _subscriptionsSetup = false;
        }

        /// <summary>
        /// Same initialisation as the other constructor, except that a new FileCacheService is
        /// created and passed to the base instead of an injected cache service.
        /// </summary>
        public AgentDataReceiverSwarmExampleJob(string agentHash, IConfigurationRoot configuration) 
            : base(agentHash, configuration, new FileCacheService(null, true))
        {
            Name = "AgentDataReceiverSwarmExampleJob";
            _messageCountByType = new Dictionary<string, int>();
            _lastReceivedByType = new Dictionary<string, DateTime>();
            _subscriptionsSetup = false;
        }

        /// <summary>
        /// Device types reported in request responses, both at top level and inside swarm_info; a
        /// new list is built on each access.
        /// </summary>
        protected override List<string> SupportedDeviceTypes => new()
        {
            "Scale", "BarcodeScanner", "RFID", "Sensor"
        };

        /// <summary>
        /// Reported to requesting agents as max_devices inside swarm_info.
        /// </summary>
        protected override int MaxDevicesPerSatellite => 10;

        /// <summary>
        /// Only one fragment is registered, so the logged count reflects this fragment plus
        /// whatever Fragments already held.
        /// </summary>
        protected override void RegisterDefaultFragments()
        {
            // Add fragments for received data processing
            AddFragment(new SwarmDataProcessingFragment());

            LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                $"Registered {Fragments.Count} fragments for AgentDataReceiverSwarmExampleJob", true);
        }

        /// <summary>
        /// Adds the shared data that SwarmDataProcessingFragment reads. "use_swarm" and
        /// "message_counts" are set only when Parameters is not null; otherwise the fragment falls
        /// back to false and a null dictionary, which gives total_messages 0.
        /// </summary>
        protected override FragmentContext CreateFragmentContext()
        {
            var context = base.CreateFragmentContext();

            // Add received data related data to context
            context.SetSharedData("original_agent_hash", AgentHash);
            context.SetSharedData("job_start_time", DateTime.UtcNow);

            if (Parameters != null)
            {
                context.SetSharedData("use_swarm", UseSwarmCoordination);
                context.SetSharedData("message_counts", _messageCountByType);
            }

            return context;
        }

        /// <summary>
        /// Main job execution method - called on each tick
        /// </summary>
        public override async Task Tick()
        {
            LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation($"AgentDataReceiverSwarmExampleJob starting execution (Swarm: {UseSwarmCoordination})", true);

            // A tick already in progress makes this call return before StartTick, so the finally
            // block and its EndTick are not reached; the log line above still runs on every call.
            if (IsRunning)
                return;

            StartTick(true);

            try
            {                
                // Parse parameters
                var dataTypesParam = Parameters?.GetValueOrDefault("data_types", "swarm_data") ?? "swarm_data";
                // With no Parameters, the default "swarm_data" is used. Entries are trimmed, so
                // "a, b" gives "a" and "b".
                _subscribedDataTypes = dataTypesParam.Split(',').Select(t => t.Trim()).ToList();
                // bool.Parse throws for anything other than true or false (case ignored), for
                // example "yes"; the catch below logs it and the tick ends before any subscription
                // is made.
                _logReceivedData = bool.Parse(Parameters?.GetValueOrDefault("log_received_data", "true") ?? "true");
                // UseSwarmCoordination is read by CreateFragmentContext and GenerateResponseData;
                // the log at the top of Tick shows the value from before this assignment.
                UseSwarmCoordination = bool.Parse(Parameters?.GetValueOrDefault("use_swarm", "true") ?? "true");
                
                // Setup subscriptions (only once)
                if (!_subscriptionsSetup)
                {
                    // Subscriptions use the types parsed on this first tick; later changes to
                    // "data_types" replace _subscribedDataTypes but subscribe nothing new.
                    SetupEventSubscriptions();
                    _subscriptionsSetup = true;
                }

                // Initialize sharding capabilities
                InitializeSharding();

                // Check if we should use sharding
                if (ShouldEnableSharding())
                {
                    // A false result means the sharded run did not succeed, and the traditional
                    // loop is run instead.
                    var success = await ExecuteWithShardingAsync();
                    
                    if (!success)
                    {
                        LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogWarning(
                            "Sharded execution failed, falling back to traditional execution", true);
                        await ExecuteTraditionalJobAsync();
                    }
                }
                else
                {
                    // Execute traditional swarm coordination
                    await ExecuteTraditionalJobAsync();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogError($"Error in AgentDataReceiverSwarmExampleJob: {ex.Message}", false);
            }
            finally
            {
                // In finally, so EndTick runs after the monitoring loop exits, after the fallback
                // path and after any exception from parsing or setup.
                EndTick(true);
            }
        }

        /// <summary>
        /// Execute traditional job without sharding (fallback method)
        /// </summary>
        protected override async Task ExecuteTraditionalJobAsync()
        {
            // The received data itself is handled by the event callbacks, not by this method. The
            // loop below only logs statistics and waits, so a stop request takes effect within
            // about one five-second wait.
            try
            {                
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation($"📨 [Swarm] Starting continuous monitoring for incoming data...", true);
                
                // This job runs continuously to monitor for incoming data
                // Events will be triggered by the AgentCommunicationEventManager
                
                // Keep the job running to monitor for events
                while (!ShouldStop)
                {
                    try
                    {
                        // Log this locatio to see if we left the loop without End Tick
                        if (ShouldStop == true)
                        {
                            LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                                $"ShouldStop detected - exiting receive loop", true);
                            break; // Exit the loop immediately
                        }

                        // Log statistics periodically
                        LogStatistics();
                                                
                        // Wait before next check
                        await Task.Delay(5000); // Check every 5 seconds for statistics
                    }
                    catch (Exception loopEx)
                    {
                        LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogError($"Loop iteration error: {loopEx.Message}", false);
                        // After a failed iteration the loop waits one second instead of five
                        // before trying again.
                        await Task.Delay(1000);
                    }
                }
                
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation($"📨 [Swarm] Monitoring loop exited", true);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogError($"Error in traditional execution: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Setup event subscriptions for received data
        /// </summary>
        private void SetupEventSubscriptions()
        {
            LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                $"📨 [Swarm] Setting up subscriptions for data types: {string.Join(", ", _subscribedDataTypes)}", true);

            // For each type the received handler is attached and both counters are reset to their
            // "nothing yet" values of 0 and DateTime.MinValue.
            foreach (var dataType in _subscribedDataTypes)
            {
                // Subscribe to when data is received
                AgentCommunicationEventManager.Instance.SubscribeToDataReceived(dataType, OnDataReceived);
                
                // Initialize counters
                _messageCountByType[dataType] = 0;
                _lastReceivedByType[dataType] = DateTime.MinValue;
                
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                    $"✅ [Swarm] Subscribed to data type: {dataType}", true);
            }

            // Also subscribe to data requests
            foreach (var dataType in _subscribedDataTypes)
            {
                // Request handlers are attached in a second pass over the same list, so every type
                // gets both handlers.
                AgentCommunicationEventManager.Instance.SubscribeToDataRequested(dataType, OnDataRequested);
            }

            LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                $"✅ [Swarm] Event subscriptions setup complete", true);
        }

        /// <summary>
        /// Handle data received events
        /// </summary>
        private void OnDataReceived(object? sender, AgentDataReceivedEventArgs e)
        {
            try
            {
                // The sender hash is cut to its first eight characters; shorter hashes are printed
                // whole because of Math.Min. A null hash throws, which the catch below logs.
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                    $"📨 [Swarm] Data received - Type: {e.DataType}, From: {e.SenderAgentHash.Substring(0, Math.Min(8, e.SenderAgentHash.Length))}...", true);

                // Update statistics
                if (_messageCountByType.ContainsKey(e.DataType))
                {
                    _messageCountByType[e.DataType]++;
                    _lastReceivedByType[e.DataType] = e.ReceivedAt;
                }

                // Example of how to use the received data behaviour
                if (e.Data.ContainsKey("swarm_results")) // Second: check data payload
                { 
                    var swarmResults = e.Data["swarm_results"];
                    LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation("📨 [Swarm] Received aggregated data from swarm coordinator", true);
                }
                
                // Log the received data if configured
                if (_logReceivedData)
                {
                    // Serializes the whole payload with Newtonsoft.Json, indented, only when
                    // log_received_data parsed as true.
                    LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                        $"📨 [Swarm] Data payload: {JsonConvert.SerializeObject(e.Data, Formatting.Indented)}", true);
                }

                // Process the received data
                ProcessReceivedData(e);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogError(
                    $"Error in OnDataReceived: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Handle data requests from other agents
        /// </summary>
        private void OnDataRequested(object? sender, AgentDataRequestedEventArgs e)
        {
            try
            {
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                    $"📥 [Swarm] Data requested - Type: {e.DataType}, From: {e.RequesterAgentHash.Substring(0, Math.Min(8, e.RequesterAgentHash.Length))}...", true);

                // Generate response data based on the request
                e.ResponseData = GenerateResponseData(e.DataType);
                // ResponseData and Handled are set together; if GenerateResponseData throws,
                // neither is set and only the error is logged.
                e.Handled = true;

                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                    $"✅ [Swarm] Provided data for request: {e.DataType}", true);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogError(
                    $"Error in OnDataRequested: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Process the received data (implement your business logic here)
        /// </summary>
        private void ProcessReceivedData(AgentDataReceivedEventArgs e)
        {
            // Example processing logic
            switch (e.DataType)
            {
                // Only "swarm_data" gets type-specific handling; every other subscribed type is
                // only logged.
                case "swarm_data":
                    ProcessSwarmData(e.Data);
                    break;
                default:
                    LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                        $"📨 [Swarm] Received data type: {e.DataType}", true);
                    break;
            }
        }

        /// <summary>
        /// Process swarm data specifically
        /// </summary>
        private void ProcessSwarmData(Dictionary<string, object> data)
        {
            // "swarm_results" is checked first, so a payload holding both keys is treated as
            // aggregated data; a payload with neither key logs nothing.
            if (data.ContainsKey("swarm_results"))
            {
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                    "📊 [Swarm] Processing aggregated swarm data", true);
            }
            else if (data.ContainsKey("swarm_member_data"))
            {
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                    "📊 [Swarm] Processing individual swarm member data", true);
            }
        }

        /// <summary>
        /// Generate response data for a specific data type
        /// </summary>
        private object GenerateResponseData(string dataType)
        {
            // Counts and last-received time fall back to 0 and DateTime.MinValue for a type that
            // has no counter entry. The agent hash is shortened to at most eight characters, as in
            // the log lines.
            return new Dictionary<string, object>
            {
                ["data_type"] = dataType,
                ["timestamp"] = DateTime.UtcNow,
                ["provider_agent"] = AgentHash.Substring(0, Math.Min(8, AgentHash.Length)),
                ["use_swarm"] = UseSwarmCoordination,
                ["supported_device_types"] = SupportedDeviceTypes,
                ["messages_received"] = _messageCountByType.GetValueOrDefault(dataType, 0),
                ["last_received"] = _lastReceivedByType.GetValueOrDefault(dataType, DateTime.MinValue),
                ["status"] = "active",
                ["swarm_info"] = new
                {
                    agent_hash = AgentHash.Substring(0, Math.Min(8, AgentHash.Length)),
                    max_devices = MaxDevicesPerSatellite,
                    device_types = SupportedDeviceTypes
                }
            };
        }

        /// <summary>
        /// Log statistics about received data
        /// </summary>
        private void LogStatistics()
        {
            // Nothing is logged until SetupEventSubscriptions has added at least one type.
            if (_messageCountByType.Any())
            {
                var totalMessages = _messageCountByType.Values.Sum();
                
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                    $"📊 [Swarm] Statistics - Total messages received: {totalMessages}", true);
                
                foreach (var kv in _messageCountByType)
                {
                    var dataType = kv.Key;
                    var count = kv.Value;
                    var lastReceived = _lastReceivedByType.GetValueOrDefault(dataType, DateTime.MinValue);
                    // DateTime.MinValue prints "Never"; otherwise the age is printed with one
                    // decimal, so a message 12.34 seconds old shows "12.3s ago".
                    var timeSinceLastMessage = lastReceived == DateTime.MinValue 
                        ? "Never" 
                        : $"{(DateTime.UtcNow - lastReceived).TotalSeconds:F1}s ago";
                        
                    LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                        $"📊 [Swarm]   {dataType}: {count} messages (Last: {timeSinceLastMessage})", true);
                }
            }
        }

        /// <summary>
        /// Cleanup when job is disposed
        /// </summary>
        public override void Dispose()
        {
            // Unsubscribe from events
            if (_subscriptionsSetup)
            {
                // Unsubscribes both handlers for every type in the current list.
                foreach (var dataType in _subscribedDataTypes)
                {
                    AgentCommunicationEventManager.Instance.UnsubscribeFromDataReceived(dataType, OnDataReceived);
                    AgentCommunicationEventManager.Instance.UnsubscribeFromDataRequested(dataType, OnDataRequested);
                }
                
                LoggingHelper<AgentDataReceiverSwarmExampleJob>.LogInformation(
                    "🧹 [Swarm] Unsubscribed from all events", true);
            }
            
            // Called after unsubscribing, so the handlers are detached before the base cleanup
            // runs.
            base.Dispose();
        }

        /// <summary>
        /// Fragment for processing received swarm data
        /// </summary>
        private class SwarmDataProcessingFragment : BaseFragmentCommand
        {
            /// <summary>
            /// "N" formats the Guid as 32 hex digits without hyphens. The initializer runs once per
            /// instance, so each fragment instance gets a distinct id that stays fixed for its
            /// lifetime.
            /// </summary>
            public override string FragmentId { get; } = $"swarm_data_processing_{Guid.NewGuid():N}";
            public override FragmentType Type => FragmentType.Processor;

            /// <summary>
            /// Always returns true after a 1 ms delay, so the fragment never declines a context.
            /// </summary>
            public override async Task<bool> CanExecuteAsync(FragmentContext context)
            {
                await Task.Delay(1);
                return true;
            }

            /// <summary>
            /// Accepts every agent hash.
            /// </summary>
            public override bool CanExecuteOnAgent(string agentHash)
            {
                return true;
            }

            /// <summary>
            /// Sums the shared message counts into total_messages, using 0 when "message_counts" is
            /// absent. The duration passed to CreateSuccess is the fixed 100 ms of the delay, not a
            /// measured time.
            /// </summary>
            public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
            {
                try
                {
                    var useSwarm = context.GetSharedData("use_swarm", false);
                    var messageCounts = context.GetSharedData<Dictionary<string, int>>("message_counts");
                    
                    LoggingHelper<SwarmDataProcessingFragment>.LogInformation(
                        $"🔧 [Swarm] Processing data in fragment {FragmentId} on agent {context.AgentHash.Substring(0, Math.Min(8, context.AgentHash.Length))}...", true);

                    // Simulate data processing
                    await Task.Delay(100);

                    var processedData = new Dictionary<string, object>
                    {
                        ["fragment_id"] = FragmentId,
                        ["timestamp"] = DateTime.UtcNow,
                        ["execution_agent"] = context.AgentHash.Substring(0, Math.Min(8, context.AgentHash.Length)),
                        ["swarm_processing_results"] = new
                        {
                            agent_hash = context.AgentHash.Substring(0, Math.Min(8, context.AgentHash.Length)),
                            total_messages = messageCounts?.Values.Sum() ?? 0,
                            status = "complete",
                            processing_type = "processor"
                        }
                    };

                    LoggingHelper<SwarmDataProcessingFragment>.LogInformation(
                        $"✅ [Swarm] Fragment processing complete on {context.AgentHash.Substring(0, Math.Min(8, context.AgentHash.Length))}...", true);

                    return FragmentResult.CreateSuccess(FragmentId, processedData, 
                        TimeSpan.FromMilliseconds(100), context.AgentHash);
                }
                catch (Exception ex)
                {
                    LoggingHelper<SwarmDataProcessingFragment>.LogError(
                        $"Error in SwarmDataProcessingFragment: {ex.Message}", true);

                    // A failure carries the exception message, a zero duration and an empty agent
                    // hash.
                    return FragmentResult.CreateFailure(FragmentId, ex.Message, 
                        TimeSpan.Zero, "");
                }
            }
        }
    }
}
