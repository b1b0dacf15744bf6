/*
 * Collects agent-to-agent data messages for a configurable set of data types and answers data
 * requests for those same types while it runs. ExecuteAsync reads the type list and the logging
 * flag from the fragment context, registers OnDataReceived and OnDataRequested with the shared
 * AgentCommunicationEventManager, then idles in a loop that logs per-type statistics every five
 * seconds until the context's cancellation token fires. The two handlers update the per-type
 * counters and timestamps that both the statistics log and the request replies read. Subscriptions
 * are removed in a finally block, and the run reports its message totals as output data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Agent.Runtime.Events;
using BRIBERIX.Core.Helper.Logging;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    public class AgentDataReceiverFragment : IJobFragment
    {
        public string FragmentId { get; set; }
        public FragmentType Type => FragmentType.Infrastructure; // This is a background service fragment
        public string ParentJobId { get; set; } = string.Empty;
        
        /// <summary>
        /// Parsed from the "data_types" shared value on each run; the cleanup loop walks this same
        /// list, so it must still hold the subscribed types when the finally block runs.
        /// </summary>
        private List<string> _subscribedDataTypes;
        private bool _logReceivedData;
        /// <summary>
        /// Keys are added only in SetupEventSubscriptions, so messages of a type that was never
        /// subscribed are not counted here.
        /// </summary>
        private Dictionary<string, int> _messageCountByType;
        /// <summary>
        /// DateTime.MinValue marks a type with no message yet; LogStatistics prints that case as
        /// "Never".
        /// </summary>
        private Dictionary<string, DateTime> _lastReceivedByType;
        /// <summary>
        /// Guards against subscribing twice; it is reset to false after cleanup so a later
        /// ExecuteAsync call subscribes afresh.
        /// </summary>
        private bool _subscriptionsSetup;

        public AgentDataReceiverFragment()
        {
            // The "N" format writes the GUID as 32 hex digits without hyphens, giving each
            // instance its own id.
            FragmentId = $"agent_data_receiver_{Guid.NewGuid():N}";
            _subscribedDataTypes = new List<string>();
            _messageCountByType = new Dictionary<string, int>();
            _lastReceivedByType = new Dictionary<string, DateTime>();
            _subscriptionsSetup = false;
        }

        public async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Starts as a failure; Success is set only after the loop exits normally, so an
            // exception before that leaves it false with ErrorMessage filled in.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<AgentDataReceiverFragment>.LogInformation($"📨 Starting fragment {FragmentId} - continuous data reception", true);

                // Get configuration from shared data
                var dataTypesParam = context.GetSharedData<string>("data_types", null) ?? "example_data"; // Default type
                // A list such as "example_data, scale_reading" becomes two trimmed types; empty
                // pieces are kept, so "a,,b" also yields an empty-string type.
                _subscribedDataTypes = dataTypesParam.Split(',').Select(t => t.Trim()).ToList();
                // Payload logging stays off unless the context supplies true.
                _logReceivedData = context.GetSharedData<bool>("log_received_data", false);

                // Setup event subscriptions
                if (!_subscriptionsSetup)
                {
                    SetupEventSubscriptions();
                    _subscriptionsSetup = true;
                }

                LoggingHelper<AgentDataReceiverFragment>.LogInformation("📨 Starting continuous monitoring loop...", true);

                // Continuous loop that checks cancellation on every iteration
                while (!context.CancellationToken.IsCancellationRequested)
                {
                    // A cancellation during Task.Delay surfaces as TaskCanceledException and ends
                    // the loop, while any other error is logged and the loop carries on.
                    try
                    {
                        // Check cancellation more frequently at start of each iteration
                        if (context.CancellationToken.IsCancellationRequested)
                        {
                            LoggingHelper<AgentDataReceiverFragment>.LogInformation("Stop signal detected - exiting receive loop", true);
                            break;
                        }

                        // Periodic statistics logging
                        LogStatistics();

                        // Sleep in shorter intervals to be more responsive to cancellation
                        await Task.Delay(5000, context.CancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        LoggingHelper<AgentDataReceiverFragment>.LogInformation("Task cancelled - exiting receive loop", true);
                        break;
                    }
                    catch (Exception loopEx)
                    {
                        LoggingHelper<AgentDataReceiverFragment>.LogError($"Loop iteration error: {loopEx.Message}");
                        
                        // Continue loop but with a short delay to avoid tight error loops
                        await Task.Delay(1000);
                    }
                }

                LoggingHelper<AgentDataReceiverFragment>.LogInformation("📨 Monitoring loop exited");
                // Reached after cancellation; total_messages is the sum of all per-type counts,
                // e.g. counts of 3 for example_data and 2 for scale_reading give 5, and
                // message_counts is set to the counter dictionary.
                result.Success = true;
                result.OutputData["total_messages"] = _messageCountByType.Values.Sum();
                result.OutputData["message_counts"] = _messageCountByType;
                
                LoggingHelper<AgentDataReceiverFragment>.LogInformation($"✅ Fragment {FragmentId} completed successfully", true);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverFragment>.LogError($"Error in fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                // Always cleanup subscriptions when fragment ends
                if (_subscriptionsSetup)
                {
                    // Runs whether the run ended by cancellation or by an exception, so the
                    // handlers are removed from the shared event manager in both cases.
                    CleanupEventSubscriptions();
                    _subscriptionsSetup = false;
                }
            }

            return result;
        }

        /// <summary>
        /// The one-millisecond delay only makes the method asynchronous; the answer is always true.
        /// </summary>
        public async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Can always execute - this is a test fragment
            await Task.Delay(1);
            return true;
        }

        public bool CanExecuteOnAgent(string agentHash)
        {
            // Can execute on any agent for testing purposes
            return true;
        }

        /// <summary>
        /// Only logs the call; neither argument is used.
        /// </summary>
        public void SendResultToCaller(string jsonResult, string callerHash = null)
        {
            // This fragment doesn't send traditional results - it processes events
            LoggingHelper<AgentDataReceiverFragment>.LogInformation($"SendResultToCaller called on fragment {FragmentId} - responses are handled automatically by AgentCommunicationHandler");
        }

        /// <summary>
        /// Two passes over the same list: the first registers the receive handler and zeroes each
        /// type's count and timestamp, the second registers the request handler.
        /// </summary>
        private void SetupEventSubscriptions()
        {
            LoggingHelper<AgentDataReceiverFragment>.LogInformation($"📨 Setting up subscriptions for data types: {string.Join(", ", _subscribedDataTypes)}");

            foreach (var dataType in _subscribedDataTypes)
            {
                // Subscribe to incoming data events
                AgentCommunicationEventManager.Instance.SubscribeToDataReceived(dataType, OnDataReceived);
                
                // Initialize counters
                _messageCountByType[dataType] = 0;
                _lastReceivedByType[dataType] = DateTime.MinValue;

                LoggingHelper<AgentDataReceiverFragment>.LogInformation($"✅ Subscribed to data type: {dataType}");
            }
            
            // Subscribe to data requests for each type
            foreach (var dataType in _subscribedDataTypes)
            {
                AgentCommunicationEventManager.Instance.SubscribeToDataRequested(dataType, OnDataRequested);
            }

            LoggingHelper<AgentDataReceiverFragment>.LogInformation("✅ Event subscriptions setup complete");
        }

        /// <summary>
        /// Unsubscribes with the same method groups used to subscribe; delegates built from the
        /// same method on the same instance compare equal.
        /// </summary>
        private void CleanupEventSubscriptions()
        {
            foreach (var dataType in _subscribedDataTypes)
            {
                // Unsubscribe from both events
                AgentCommunicationEventManager.Instance.UnsubscribeFromDataReceived(dataType, OnDataReceived);
                AgentCommunicationEventManager.Instance.UnsubscribeFromDataRequested(dataType, OnDataRequested);
            }
            
            LoggingHelper<AgentDataReceiverFragment>.LogInformation("🧹 Unsubscribed from all events");
        }

        private void OnDataReceived(object? sender, AgentDataReceivedEventArgs e)
        {
            try
            {
                // Shows at most the first eight characters of the sender hash, so a shorter hash
                // prints whole instead of throwing.
                LoggingHelper<AgentDataReceiverFragment>.LogInformation($"📨 Data received - Type: {e.DataType}, From: {e.SenderAgentHash.Substring(0, Math.Min(8, e.SenderAgentHash.Length))}...");

                // Update counters
                if (_messageCountByType.ContainsKey(e.DataType))
                {
                    // Counts only types that SetupEventSubscriptions registered; the timestamp
                    // stored is the event's ReceivedAt, not the local clock.
                    _messageCountByType[e.DataType]++;
                    _lastReceivedByType[e.DataType] = e.ReceivedAt;
                }

                // Log data if configured
                if (_logReceivedData)
                {
                    // Serializes the payload with Newtonsoft.Json in indented form, and only when
                    // log_received_data was true.
                    LoggingHelper<AgentDataReceiverFragment>.LogInformation($"📨 Data payload: {JsonConvert.SerializeObject(e.Data, Formatting.Indented)}");
                }

                // Process different data types
                ProcessReceivedData(e);
            }
            catch (Exception ex)
            {
                // Errors are logged here rather than raised back into the event manager's
                // dispatch.
                LoggingHelper<AgentDataReceiverFragment>.LogError($"Error in OnDataReceived: {ex.Message}");
            }
        }

        private void OnDataRequested(object? sender, AgentDataRequestedEventArgs e)
        {
            try
            {
                LoggingHelper<AgentDataReceiverFragment>.LogInformation($"📥 Data requested - Type: {e.DataType}, From: {e.RequesterAgentHash.Substring(0, Math.Min(8, e.RequesterAgentHash.Length))}...");

                // Provide some sample data as response
                e.ResponseData = GenerateResponseData(e.DataType);
                // Handled is set only after the response data has been assigned; if building the
                // response throws, neither is set by this handler.
                e.Handled = true;

                LoggingHelper<AgentDataReceiverFragment>.LogInformation($"✅ Provided data for request: {e.DataType}");
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverFragment>.LogError($"Error in OnDataRequested: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches the type string exactly, so "Example_Data" falls to the default branch, which
        /// only logs the type name.
        /// </summary>
        private void ProcessReceivedData(AgentDataReceivedEventArgs e)
        {
            // Simple data processing based on type
            switch (e.DataType)
            {
                case "example_data":
                    ProcessExampleData(e.Data);
                    break;
                case "scale_reading":
                    ProcessScaleReading(e.Data);
                    break;
                default:
                    LoggingHelper<AgentDataReceiverFragment>.LogInformation($"📨 Received data type: {e.DataType}");
                    break;
            }
        }

        /// <summary>
        /// Logs sample_value only when the key exists; a present key holding null is logged with an
        /// empty value.
        /// </summary>
        private void ProcessExampleData(Dictionary<string, object?> data)
        {
            if (data.ContainsKey("sample_value"))
            {
                var sampleValue = data["sample_value"];
                LoggingHelper<AgentDataReceiverFragment>.LogInformation($"📊 Processing example data - Sample value: {sampleValue}");
            }
        }

        /// <summary>
        /// Same pattern for the weight key of a scale reading.
        /// </summary>
        private void ProcessScaleReading(Dictionary<string, object?> data)
        {
            if (data.ContainsKey("weight"))
            {
                var weight = data["weight"];
                LoggingHelper<AgentDataReceiverFragment>.LogInformation($"⚖️ Processing scale reading - Weight: {weight}");
            }
        }

        /// <summary>
        /// Builds a fresh snapshot per request; for a type that was never counted,
        /// GetValueOrDefault yields 0 messages and DateTime.MinValue as last_received.
        /// </summary>
        private object? GenerateResponseData(string dataType)
        {
            return new Dictionary<string, object?>
            {
                ["data_type"] = dataType,
                ["timestamp"] = DateTime.UtcNow,
                ["fragment_id"] = FragmentId,
                ["messages_received"] = _messageCountByType.GetValueOrDefault(dataType, 0),
                ["last_received"] = _lastReceivedByType.GetValueOrDefault(dataType, DateTime.MinValue),
                ["status"] = "active"
            };
        }

        /// <summary>
        /// Logs nothing until SetupEventSubscriptions has created counters.
        /// </summary>
        private void LogStatistics()
        {
            if (_messageCountByType.Any())
            {
                var totalMessages = _messageCountByType.Values.Sum();
                LoggingHelper<AgentDataReceiverFragment>.LogInformation($"📊 Statistics - Total messages received: {totalMessages}");
                
                foreach (var kvp in _messageCountByType)
                {
                    var lastReceived = _lastReceivedByType.GetValueOrDefault(kvp.Key, DateTime.MinValue);
                    // Age in seconds to one decimal, measured against DateTime.UtcNow; e.g. a
                    // message received 12.34 s earlier prints "12.3s ago".
                    var timeAgo = lastReceived == DateTime.MinValue ? "Never" : $"{(DateTime.UtcNow - lastReceived).TotalSeconds:F1}s ago";
                    LoggingHelper<AgentDataReceiverFragment>.LogInformation($"📊   {kvp.Key}: {kvp.Value} messages (Last: {timeAgo})");
                }
            }
        }
    }
}
