/*
 * Listens for data, data-request and notification events from other agents through
 * AgentCommunicationEventManager, and keeps a message count and last-received time for each data
 * type. Tick reads the data_types and log_received_data parameters, subscribes the handlers once,
 * then stays in a loop that only logs statistics every five seconds until ShouldStop is set. The
 * handlers, not the loop, do the receiving. OnDataReceived updates the counters and routes the
 * payload by type, and OnDataRequested answers with a dictionary built from those same counters.
 * Dispose removes the subscriptions if they were made.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.Events;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    public class AgentDataReceiverExampleJob : BaseJob
    {
        /// <summary>
        /// Parsed again on every tick from data_types, but subscriptions are made from the list as
        /// it stood at the first tick. Dispose walks this list as it stands at disposal.
        /// </summary>
        private List<string> _subscribedDataTypes;
        private bool _logReceivedData;
        /// <summary>
        /// Keys are seeded to zero only for subscribed types in SetupEventSubscriptions, and
        /// OnDataReceived counts only keys already present, so other types never get an entry.
        /// </summary>
        private Dictionary<string, int> _messageCountByType;
        /// <summary>
        /// DateTime.MinValue marks a type that has had no message yet; LogStatistics prints it as
        /// "Never".
        /// </summary>
        private Dictionary<string, DateTime> _lastReceivedByType;
        /// <summary>
        /// Stops later ticks from subscribing the same handlers again, and tells Dispose whether
        /// there is anything to unsubscribe.
        /// </summary>
        private bool _subscriptionsSetup;

        public AgentDataReceiverExampleJob(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration)
        {
            this.Name = "AgentDataReceiverExampleJob";
            _messageCountByType = new Dictionary<string, int>();
            _lastReceivedByType = new Dictionary<string, DateTime>();
            _subscriptionsSetup = false;
        }

        public override async Task Tick()
        {
            // Returns before StartTick when CheckFireAndForget reports true, so for that call the
            // finally block with EndTick is never entered either.
            if (this.CheckFireAndForget()) return;
            this.StartTick();
            try
            {
                // Get configuration parameters
                var dataTypesParam = this.Parameters?.GetValueOrDefault("data_types", "example_data") ?? "example_data";
                // Splits on commas and trims each part: "scale_reading, device_status" gives
                // ["scale_reading", "device_status"]. An empty part, as in "a,,b", stays in the
                // list as an empty type name.
                _subscribedDataTypes = dataTypesParam.Split(',').Select(t => t.Trim()).ToList();
                // bool.Parse accepts only true or false, ignoring case. Any other text throws, the
                // outer catch logs it, and the tick ends without subscribing or looping.
                _logReceivedData = bool.Parse(this.Parameters?.GetValueOrDefault("log_received_data", "true") ?? "true");

                // Setup event subscriptions (only once)
                if (!_subscriptionsSetup)
                {
                    SetupEventSubscriptions();
                    _subscriptionsSetup = true;
                }

                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📨 Entering continuous receive loop - waiting for data from other agents");

                // Continuous receive loop
                while (!this.ShouldStop)
                {
                    // The loop receives nothing itself. Events reach the handlers on their own,
                    // and this loop only keeps the tick alive, reporting counts every 5 seconds,
                    // until ShouldStop turns true.
                    try
                    {
                        if (this.ShouldStop)
                        {
                            LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"ShouldStop detected - exiting receive loop");
                            break;
                        }

                        // Log statistics
                        LogStatistics();

                        // Wait before next statistics check (but keep listening for events)
                        await Task.Delay(5000);

                    }
                    catch (Exception loopEx)
                    {
                        LoggingHelper<AgentDataReceiverExampleJob>.LogError($"Loop iteration error: {loopEx.Message}");
                        // A failing iteration pauses one second instead of five and the loop
                        // carries on; only ShouldStop ends it.
                        await Task.Delay(1000); // Brief pause on loop errors
                    }
                }

                // Sums counts over the seeded types only, so messages of types that were never
                // subscribed are not included.
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📨 AgentDataReceiverExampleJob stopped - received {_messageCountByType.Values.Sum()} total messages");
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverExampleJob>.LogError($"Error in AgentDataReceiverExampleJob: {ex.Message}");
            }
            finally
            {
                this.EndTick();
            }
        }

        /// <summary>
        /// Setup event subscriptions for receiving communications
        /// </summary>
        private void SetupEventSubscriptions()
        {
            // Each listed type gets both a data-received and a data-requested subscription, with
            // its counters set to zero and MinValue. Notifications are subscribed only for the
            // single type example_notification, whatever data_types holds.
            LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📨 Setting up subscriptions for data types: {string.Join(", ", _subscribedDataTypes)}");

            // Subscribe to data received events
            foreach (var dataType in _subscribedDataTypes)
            {
                AgentCommunicationEventManager.Instance.SubscribeToDataReceived(dataType, OnDataReceived);
                _messageCountByType[dataType] = 0;
                _lastReceivedByType[dataType] = DateTime.MinValue;
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"✅ Subscribed to data type: {dataType}");
            }

            // Subscribe to data requests (if this agent should respond to requests)
            foreach (var dataType in _subscribedDataTypes)
            {
                AgentCommunicationEventManager.Instance.SubscribeToDataRequested(dataType, OnDataRequested);
            }

            // Subscribe to notifications (you can customize these subscriptions)
            AgentCommunicationEventManager.Instance.SubscribeToNotifications("example_notification", OnNotificationReceived);

            LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"✅ Event subscriptions setup complete");
        }

        #region Event Handlers

        /// <summary>
        /// Handle incoming data communications
        /// </summary>
        private void OnDataReceived(object sender, AgentDataReceivedEventArgs e)
        {
            try
            {
                // Logs at most the first 8 characters of the sender hash; a 5-character hash is
                // logged whole.
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📨 Data received - Type: {e.DataType}, From: {e.SenderAgentHash.Substring(0, Math.Min(8, e.SenderAgentHash.Length))}...");

                // Update statistics
                if (_messageCountByType.ContainsKey(e.DataType))
                {
                    // Only types seeded in SetupEventSubscriptions are counted. A type without a
                    // key is still logged and processed but leaves the statistics unchanged.
                    _messageCountByType[e.DataType]++;
                    _lastReceivedByType[e.DataType] = e.ReceivedAt;
                }

                // Log the received data
                if (_logReceivedData)
                {
                    // The cast requires Data to be a Dictionary<string, object>. Any other type
                    // throws InvalidCastException, which the catch below logs, and
                    // ProcessReceivedData is then skipped for that message.
                    LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📨 Data payload: {JsonConvert.SerializeObject((Dictionary<string, object>)e.Data, Formatting.Indented)}");
                }

                // Process the received data (customize based on your needs)
                ProcessReceivedData(e);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverExampleJob>.LogError($"Error in OnDataReceived: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle data requests from other agents
        /// </summary>
        private void OnDataRequested(object sender, AgentDataRequestedEventArgs e)
        {
            try
            {
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📥 Data requested - Type: {e.DataType}, From: {e.RequesterAgentHash.Substring(0, Math.Min(8, e.RequesterAgentHash.Length))}...");

                // Provide response data based on the requested type
                e.ResponseData = GenerateResponseData(e.DataType);
                // Handled is set only after ResponseData is filled. If GenerateResponseData
                // throws, the catch logs it and Handled keeps whatever value it had.
                e.Handled = true;

                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"✅ Provided data for request: {e.DataType}");
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverExampleJob>.LogError($"Error in OnDataRequested: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle notifications from other agents
        /// </summary>
        private void OnNotificationReceived(object sender, AgentNotificationReceivedEventArgs e)
        {
            try
            {
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"🔔 Notification received - Type: {e.NotificationType}, From: {e.SenderAgentHash.Substring(0, Math.Min(8, e.SenderAgentHash.Length))}...");
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"🔔 Message: {e.Message}");

                // Process notification (customize based on your needs)
                ProcessNotification(e);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentDataReceiverExampleJob>.LogError($"Error in OnNotificationReceived: {ex.Message}");
            }
        }

        #endregion

        #region Data Processing

        /// <summary>
        /// Process received data based on type
        /// </summary>
        private void ProcessReceivedData(AgentDataReceivedEventArgs e)
        {
            // Routes on the exact, case-sensitive data type. Each known case casts Data to
            // Dictionary<string, object>, and a cast failure propagates to the catch in
            // OnDataReceived. Types outside these three are only logged.
            switch (e.DataType)
            {
                case "example_data":
                    ProcessExampleData((Dictionary<string, object>)e.Data);
                    break;
                case "scale_reading":
                    ProcessScaleReading((Dictionary<string, object>)e.Data);
                    break;
                case "device_status":
                    ProcessDeviceStatus((Dictionary<string, object>)e.Data);
                    break;
                default:
                    LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📨 Received unknown data type: {e.DataType}");
                    break;
            }
        }

        /// <summary>
        /// Process example data
        /// </summary>
        private void ProcessExampleData(Dictionary<string, object> data)
        {
            // A payload without its expected key is skipped without a log line; weight and status
            // below follow the same pattern.
            if (data.ContainsKey("sample_value"))
            {
                var value = data["sample_value"];
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📊 Sample value: {value}");
            }
        }

        /// <summary>
        /// Process scale reading data
        /// </summary>
        private void ProcessScaleReading(Dictionary<string, object> data)
        {
            if (data.ContainsKey("weight"))
            {
                var weight = data["weight"];
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"⚖️ Scale reading: {weight}");
            }
        }

        /// <summary>
        /// Process device status data
        /// </summary>
        private void ProcessDeviceStatus(Dictionary<string, object> data)
        {
            if (data.ContainsKey("status"))
            {
                var status = data["status"];
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📱 Device status: {status}");
            }
        }

        /// <summary>
        /// Process notifications
        /// </summary>
        private void ProcessNotification(AgentNotificationReceivedEventArgs e)
        {
            // Only "alert" logs at warning level; "status_change" and every other type log at
            // information level with different prefixes.
            switch (e.NotificationType)
            {
                case "alert":
                    LoggingHelper<AgentDataReceiverExampleJob>.LogWarning($"⚠️ ALERT: {e.Message}");
                    break;
                case "status_change":
                    LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"🔄 Status changed: {e.Message}");
                    break;
                default:
                    LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"🔔 Notification: {e.Message}");
                    break;
            }
        }

        /// <summary>
        /// Generate response data for data requests
        /// </summary>
        private object GenerateResponseData(string dataType)
        {
            // Return sample response data based on the requested type
            return new Dictionary<string, object>
            {
                ["data_type"] = dataType,
                ["timestamp"] = DateTime.UtcNow,
                ["provider_agent"] = this.AgentHash.Substring(0, Math.Min(8, this.AgentHash.Length)),
                ["messages_received"] = _messageCountByType.GetValueOrDefault(dataType, 0),
                ["last_received"] = _lastReceivedByType.GetValueOrDefault(dataType, DateTime.MinValue),
                ["status"] = "active",
                ["sample_response_data"] = new { sample_value = new Random().Next(1, 100), units = "units", quality = "good" }
            };
        }

        /// <summary>
        /// Log statistics about received messages
        /// </summary>
        private void LogStatistics()
        {
            // Before any subscription the dictionary is empty, and nothing is logged.
            if (_messageCountByType.Any())
            {
                var totalMessages = _messageCountByType.Values.Sum();
                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📊 Statistics - Total messages received: {totalMessages}");

                foreach (var kvp in _messageCountByType)
                {
                    var dataType = kvp.Key;
                    var count = kvp.Value;
                    var lastReceived = _lastReceivedByType.GetValueOrDefault(dataType, DateTime.MinValue);
                    // Elapsed seconds are shown to one decimal, measured from DateTime.UtcNow back
                    // to the stored ReceivedAt: a message 12.34 seconds old prints "12.3s ago".
                    var lastReceivedStr = lastReceived == DateTime.MinValue ? "Never" : $"{(DateTime.UtcNow - lastReceived).TotalSeconds:F1}s ago";

                    LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"📊   {dataType}: {count} messages (Last: {lastReceivedStr})");
                }
            }
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Cleanup event subscriptions when job is disposed
        /// </summary>
        public override void Dispose()
        {
            // Skipped when Tick never subscribed, so disposing a job that never ran makes no
            // manager calls. base.Dispose runs in either case, after the unsubscriptions.
            if (_subscriptionsSetup)
            {
                // Unsubscribe from all events
                foreach (var dataType in _subscribedDataTypes)
                {
                    // Removes the same handler methods that were added, for each type in
                    // _subscribedDataTypes as it stands now.
                    AgentCommunicationEventManager.Instance.UnsubscribeFromDataReceived(dataType, OnDataReceived);
                    AgentCommunicationEventManager.Instance.UnsubscribeFromDataRequested(dataType, OnDataRequested);
                }

                AgentCommunicationEventManager.Instance.UnsubscribeFromNotifications("example_notification", OnNotificationReceived);

                LoggingHelper<AgentDataReceiverExampleJob>.LogInformation($"🧹 Unsubscribed from all events");
            }

            base.Dispose();
        }

        #endregion
    }
}
