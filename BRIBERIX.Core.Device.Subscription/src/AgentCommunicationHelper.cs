/*
 * Sends messages from one agent to another, identified by agent hashes, as flat string
 * dictionaries. Each dictionary carries Caller, DirectCommandType, MessageType and fields for its
 * kind of message. The basic data send and the basic notification go through a cached
 * AgentCommunicationTransport per sender, which can fall back from SignalR to WebSocket to UDP.
 * The other overloads open a fresh AgentSignalRClient on each call and use SignalR only.
 * Initialize should run before the first send for a sender, because a transport copies the shared
 * handles only when it is created. The sending methods log exceptions and return false, null or
 * default(T) instead of throwing them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BRIBERIX.Core.Network.Udp;
using BRIBERIX.Core.Network.WebSocket;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Api;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Device.Subscription
{
    /// <summary>
    /// Helper class to simplify agent-to-agent communication with automatic protocol selection and fallback
    /// </summary>
    public static class AgentCommunicationHelper
    {
        /// <summary>
        /// Holds one transport per sender hash, created on first use and never removed, so every
        /// later send from that sender reuses the same handles. Being private and static, it is
        /// shared by all callers in the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AgentCommunicationTransport> _transports = 
            new ConcurrentDictionary<string, AgentCommunicationTransport>();
        
        /// <summary>
        /// Shared handles given to each new transport. Null leaves that transport without the
        /// matching fallback step.
        /// </summary>
        private static BRIBERIXUdpClient _sharedUdpClient;
        private static IWebSocketProvider _sharedWebSocketProvider;
        
        /// <summary>
        /// Initialize shared communication transports for all agent instances
        /// </summary>
        public static void Initialize(BRIBERIXUdpClient udpClient = null, IWebSocketProvider webSocketProvider = null)
        {
            // Overwrites the shared handles for transports created from now on. Transports already
            // in _transports keep the handles they copied, so calling this again does not change
            // them.
            _sharedUdpClient = udpClient;
            _sharedWebSocketProvider = webSocketProvider;
            
            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"AgentCommunicationHelper initialized - UDP: {udpClient != null}, WebSocket: {webSocketProvider != null}");
        }
        
        /// <summary>
        /// Get or create communication transport for a specific agent
        /// </summary>
        private static AgentCommunicationTransport GetTransport(string agentHash)
        {
            // GetOrAdd returns the cached transport or builds one with the current shared handles.
            // Under a race the factory can run twice for the same hash, but only one of the
            // results is stored and returned to both callers.
            return _transports.GetOrAdd(agentHash, hash => 
            {
                var transport = new AgentCommunicationTransport(hash);
                transport.Initialize(_sharedUdpClient, _sharedWebSocketProvider);
                return transport;
            });
        }
        
        /// <summary>
        /// Get protocol status for an agent
        /// </summary>
        public static Dictionary<string, bool> GetProtocolStatus(string agentHash)
        {
            // Looking up an unseen hash creates and caches a transport as a side effect, so a
            // status query also fixes that sender's handles.
            var transport = GetTransport(agentHash);
            return transport.GetProtocolStatus();
        }
        
        /// <summary>
        /// Get human-readable protocol information
        /// </summary>
        public static string GetProtocolInfo(string agentHash)
        {
            // Uses the same cache as GetProtocolStatus. The text comes from the transport's
            // current handle state.
            var transport = GetTransport(agentHash);
            return transport.GetProtocolInfo();
        }
        
        #region Data Transfer Methods
        
        /// <summary>
        /// Send data to another agent with automatic protocol selection and fallback
        /// </summary>
        /// <param name="senderAgentHash">Sending agent's hash</param>
        /// <param name="targetAgentHash">Target agent's hash</param>
        /// <param name="dataType">Type of data being sent (e.g., "GpuUsage", "CpuUsage", "SystemMetrics")</param>
        /// <param name="data">Data payload to send</param>
        /// <param name="timeoutMs">Timeout in milliseconds (default: 30000)</param>
        /// <returns>True if data was sent successfully via any protocol</returns>
        public static async Task<bool> SendDataToAgentAsync(
            string senderAgentHash,
            string targetAgentHash,
            string dataType,
            object data,
            int timeoutMs = 30000)
        {
            try
            {
                // Logs at most the first 8 characters of each hash. Math.Min keeps short hashes
                // valid, so "abc" prints as "abc". A null hash throws here, and the catch below
                // turns that into false.
                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"📤 Sending {dataType} from {senderAgentHash.Substring(0, Math.Min(8, senderAgentHash.Length))}... " +
                    $"to {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");

                 // The payload travels as a JSON string inside the string dictionary. For example,
                 // new { Load = 42 } becomes {"Load":42}, and null data becomes the string "null".
                 var messageRequest = new Dictionary<string, string>
                 {
                     { "Caller", senderAgentHash },
                     { "DirectCommandType", "SendDataToAgent" },
                     { "MessageType", "senddata" },
                     { "DataType", dataType },
                     { "DataPayload", JsonConvert.SerializeObject(data) }  // SerializeObject returns string
                 };

                // Use transport with fallback support
                var transport = GetTransport(senderAgentHash);
                // The transport is chosen by sender, not by target. "SendDataToAgent" becomes the
                // Action for the WebSocket and UDP paths, while SignalR receives only the
                // dictionary. success means one protocol accepted the message; protocol names
                // which one.
                var (success, protocol) = await transport.SendMessageAsync(targetAgentHash, "SendDataToAgent", messageRequest, timeoutMs);
                
                if (success)
                {
                    LoggingHelper<AgentSignalRClient>.LogInformation($"✅ Data sent successfully via {protocol}");
                    return true;
                }
                else
                {
                    LoggingHelper<AgentSignalRClient>.LogWarning($"⚠️ Failed to send data via any protocol");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the transport or from serialization end here, so callers see
                // only false.
                LoggingHelper<AgentSignalRClient>.LogError($"❌ Error sending data to agent: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Send data to another agent with automatic protocol selection and fallback, and wait for response
        /// </summary>
        public static async Task<List<Dictionary<string, object>>> SendDataToAgentWithResponseAsync(
            string senderAgentHash,
            string targetAgentHash,
            string dataType,
            object data,
            int timeoutMs = 30000)
        {
            try
            {
                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"📤 Sending {dataType} (with response) from {senderAgentHash.Substring(0, Math.Min(8, senderAgentHash.Length))}... " +
                    $"to {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");

                // This overload does not use the transport cache. It always goes over SignalR with
                // a new client built from the admin key and the sender hash, so there is no
                // WebSocket or UDP fallback.
                var signalRClient = new AgentSignalRClient(ApiHelper.ADMIN_API_KEY, senderAgentHash);
                
                var messageRequest = new Dictionary<string, string>
                {
                    { "Caller", senderAgentHash },
                    { "DirectCommandType", "SendDataToAgent" },
                    { "MessageType", "senddata" },
                    { "DataType", dataType },
                    { "DataPayload", JsonConvert.SerializeObject(data) }
                };

                // The list returned by SendCommandAsync is handed back to the caller unchanged
                // when it has items.
                var result = await signalRClient.SendCommandAsync(targetAgentHash, messageRequest, timeoutMs);
                
                // An empty list is treated like no reply and returns null. A caller cannot tell an
                // empty reply from a failure.
                if (result != null && result.Count > 0)
                {
                    LoggingHelper<AgentSignalRClient>.LogInformation($"✅ Data sent and response received ({result.Count} items)");
                    return result;
                }
                else
                {
                    LoggingHelper<AgentSignalRClient>.LogWarning($"⚠️ No response received from target agent");
                    return null;
                }
            }
            catch (TimeoutException)
            {
                // A TimeoutException thrown while waiting is logged as a warning rather than an
                // error. Both catch paths return null.
                LoggingHelper<AgentSignalRClient>.LogWarning($"⏱️ Timeout waiting for response from {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");
                return null;
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentSignalRClient>.LogError($"❌ Error sending data with response to agent: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Send data to another agent with metadata
        /// </summary>
        public static async Task<bool> SendDataToAgentAsync(
            string senderAgentHash,
            string targetAgentHash,
            string dataType,
            object data,
            Dictionary<string, string> metadata,
            int timeoutMs = 30000)
        {
            try
            {
                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"📤 Sending {dataType} with metadata from {senderAgentHash.Substring(0, Math.Min(8, senderAgentHash.Length))}... " +
                    $"to {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");

                // Uses SignalR only with a fresh client, as in the response overload, not the
                // fallback transport.
                var signalRClient = new AgentSignalRClient(ApiHelper.ADMIN_API_KEY, senderAgentHash);
                
                var messageRequest = new Dictionary<string, string>
                {
                    { "Caller", senderAgentHash },
                    { "DirectCommandType", "SendDataToAgent" },
                    { "MessageType", "senddata" },
                    { "DataType", dataType },
                    { "DataPayload", JsonConvert.SerializeObject(data) }
                };

                // Metadata is merged after the standard fields, so a key such as "DataType" or
                // "Caller" replaces the standard value. The indexer assignment avoids
                // duplicate-key exceptions.
                if (metadata != null)
                {
                    foreach (var kvp in metadata)
                    {
                        messageRequest[kvp.Key] = kvp.Value;
                    }
                }

                var result = await signalRClient.SendCommandAsync(targetAgentHash, messageRequest, timeoutMs);
                
                // Any non-null reply, even an empty list, counts as success here, unlike the
                // response overload, which needs at least one item.
                if (result != null)
                {
                    LoggingHelper<AgentSignalRClient>.LogInformation($"✅ Data with metadata sent successfully");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentSignalRClient>.LogError($"❌ Error sending data with metadata to agent: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Send data to another agent and wait for typed response
        /// </summary>
        public static async Task<TResponse> SendDataToAgentWithResponseAsync<TResponse>(
            string senderAgentHash,
            string targetAgentHash,
            string dataType,
            object data,
            int timeoutMs = 30000)
        {
            try
            {
                // Delegates to the untyped overload, so the same SignalR-only path applies. An
                // empty reply, a timeout or an error arrives here as null.
                var responses = await SendDataToAgentWithResponseAsync(
                    senderAgentHash, 
                    targetAgentHash, 
                    dataType, 
                    data, 
                    timeoutMs);
                
                if (responses != null && responses.Count > 0)
                {
                    // Only the first reply item is used and any others are ignored. The item is
                    // serialized back to JSON and deserialized to map the loose Dictionary<string,
                    // object> onto TResponse's properties.
                    var firstResponse = responses[0];
                    string responseJson = JsonConvert.SerializeObject(firstResponse);
                    return JsonConvert.DeserializeObject<TResponse>(responseJson);
                }
                // default(TResponse) is null for reference types and zero or false for value
                // types, so a genuine zero reply looks the same as no reply.
                return default(TResponse);
            }
            catch (Exception ex)
            {
                // The untyped call already catches its own errors, so this mainly catches JSON
                // mapping failures into TResponse.
                LoggingHelper<AgentSignalRClient>.LogError($"❌ Error deserializing response: {ex.Message}");
                return default(TResponse);
            }
        }
        
        /// <summary>
        /// Request data from another agent
        /// </summary>
        public static async Task<T> RequestDataFromAgentAsync<T>(
            string requesterAgentHash,
            string targetAgentHash,
            string dataType,
            int timeoutMs = 30000)
        {
            try
            {
                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"📥 Requesting {dataType} from {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");

                // The request carries no payload, only the DataType to fetch. It goes over SignalR
                // only with a fresh client.
                var signalRClient = new AgentSignalRClient(ApiHelper.ADMIN_API_KEY, requesterAgentHash);
                
                var messageRequest = new Dictionary<string, string>
                {
                    { "Caller", requesterAgentHash },
                    { "DirectCommandType", "RequestDataFromAgent" },
                    { "MessageType", "requestdata" },
                    { "DataType", dataType }
                };

                var result = await signalRClient.SendCommandAsync(targetAgentHash, messageRequest, timeoutMs);
                
                if (result != null)
                {
                    // An empty list serializes as "null", which deserializes to a null dictionary
                    // and falls through to the warning. Example: a first item of
                    // {"status":"success","data":{"Load":42}} passes the checks below, and "data"
                    // is converted to T.
                    var resultString = JsonConvert.SerializeObject(result.Count > 0 ? result[0] : null);
                    var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(resultString);
                    
                    // The status check is an exact, case-sensitive match on the value's string
                    // form, so "Success" fails.
                    if (response != null && response.ContainsKey("status") && 
                        response["status"].ToString() == "success")
                    {
                        // A successful status without a "data" key falls through to the warning
                        // and default(T).
                        if (response.ContainsKey("data"))
                        {
                            var dataJson = JsonConvert.SerializeObject(response["data"]);
                            var data = JsonConvert.DeserializeObject<T>(dataJson);
                            LoggingHelper<AgentSignalRClient>.LogInformation(
                                $"✅ Data received successfully from {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");
                            return data;
                        }
                    }
                }
                
                // Reached for a null result, an empty list, a non-success status or a missing
                // "data" key.
                LoggingHelper<AgentSignalRClient>.LogWarning(
                    $"⚠️ No data received from {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");
                return default(T);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentSignalRClient>.LogError($"❌ Error requesting data from agent: {ex.Message}");
                return default(T);
            }
        }
        
        /// <summary>
        /// Request data from another agent with parameters
        /// </summary>
        public static async Task<T> RequestDataFromAgentAsync<T>(
            string requesterAgentHash,
            string targetAgentHash,
            string dataType,
            Dictionary<string, string> parameters,
            int timeoutMs = 30000)
        {
            try
            {
                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"📥 Requesting {dataType} with parameters from {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");

                // Same SignalR-only request as the overload without parameters, plus
                // caller-supplied fields.
                var signalRClient = new AgentSignalRClient(ApiHelper.ADMIN_API_KEY, requesterAgentHash);
                
                var messageRequest = new Dictionary<string, string>
                {
                    { "Caller", requesterAgentHash },
                    { "DirectCommandType", "RequestDataFromAgent" },
                    { "MessageType", "requestdata" },
                    { "DataType", dataType }
                };

                // Parameters are merged after the standard fields and can replace any of them, for
                // example MessageType.
                if (parameters != null)
                {
                    foreach (var kvp in parameters)
                    {
                        messageRequest[kvp.Key] = kvp.Value;
                    }
                }

                var result = await signalRClient.SendCommandAsync(targetAgentHash, messageRequest, timeoutMs);
                
                if (result != null)
                {
                    // Reads the reply exactly as the other overload does: first item only, status
                    // "success", then "data" converted to T.
                    var resultString = JsonConvert.SerializeObject(result.Count > 0 ? result[0] : null);
                    var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(resultString);
                    
                    if (response != null && response.ContainsKey("status") && 
                        response["status"].ToString() == "success")
                    {
                        if (response.ContainsKey("data"))
                        {
                            var dataJson = JsonConvert.SerializeObject(response["data"]);
                            return JsonConvert.DeserializeObject<T>(dataJson);
                        }
                    }
                }
                // Unlike the other overload, this no-data path returns without logging a warning.
                return default(T);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentSignalRClient>.LogError($"❌ Error requesting data with parameters from agent: {ex.Message}");
                return default(T);
            }
        }
        
        #endregion
        
        #region Notification Methods
        
        /// <summary>
        /// Send a notification to another agent with automatic protocol selection and fallback
        /// </summary>
        /// <param name="senderAgentHash">Sending agent's hash</param>
        /// <param name="targetAgentHash">Target agent's hash</param>
        /// <param name="notificationType">Type of notification (e.g., "DataUpdate", "Alert", "StatusChange")</param>
        /// <param name="message">Notification message</param>
        /// <param name="timeoutMs">Timeout in milliseconds (default: 30000)</param>
        /// <returns>True if notification was sent successfully via any protocol</returns>
        public static async Task<bool> NotifyAgentAsync(
            string senderAgentHash,
            string targetAgentHash,
            string notificationType,
            string message,
            int timeoutMs = 30000)
        {
            try
            {
                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"🔔 Sending notification to {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...: {notificationType}");

                // Message is copied as is, so a null message is sent as a null value in the
                // dictionary.
                var messageRequest = new Dictionary<string, string>
                {
                    { "Caller", senderAgentHash },
                    { "DirectCommandType", "NotifyAgent" },
                    { "MessageType", "notify" },
                    { "NotificationType", notificationType },
                    { "Message", message }
                };

                // Use transport with fallback support
                var transport = GetTransport(senderAgentHash);
                // Goes through the sender's fallback transport, as SendDataToAgentAsync does. On
                // failure this method logs nothing itself and relies on the transport's "all
                // protocols failed" error.
                var (success, protocol) = await transport.SendMessageAsync(targetAgentHash, "NotifyAgent", messageRequest, timeoutMs);
                
                if (success)
                {
                    LoggingHelper<AgentSignalRClient>.LogInformation($"✅ Notification sent successfully via {protocol}");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentSignalRClient>.LogError($"❌ Error sending notification to agent: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Send a notification to another agent with additional data
        /// </summary>
        public static async Task<bool> NotifyAgentAsync(
            string senderAgentHash,
            string targetAgentHash,
            string notificationType,
            string message,
            Dictionary<string, object> additionalData,
            int timeoutMs = 30000)
        {
            try
            {
                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"🔔 Sending notification with data to {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...: {notificationType}");

                // This overload uses SignalR only with a fresh client, so it has no WebSocket or
                // UDP fallback.
                var signalRClient = new AgentSignalRClient(ApiHelper.ADMIN_API_KEY, senderAgentHash);
                
                var messageRequest = new Dictionary<string, string>
                {
                    { "Caller", senderAgentHash },
                    { "DirectCommandType", "NotifyAgent" },
                    { "MessageType", "notify" },
                    { "NotificationType", notificationType },
                    { "Message", message }
                };

                if (additionalData != null)
                {
                    foreach (var kvp in additionalData)
                    {
                        // Each extra value is JSON-serialized, so strings arrive quoted: "abc"
                        // becomes "\"abc\"", 5 becomes "5", and null becomes "null". Keys can
                        // replace the standard fields.
                        messageRequest[kvp.Key] = JsonConvert.SerializeObject(kvp.Value);
                    }
                }

                var result = await signalRClient.SendCommandAsync(targetAgentHash, messageRequest, timeoutMs);
                
                // Any non-null reply counts as delivered, including an empty list.
                if (result != null)
                {
                    LoggingHelper<AgentSignalRClient>.LogInformation($"✅ Notification with data sent successfully");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentSignalRClient>.LogError($"❌ Error sending notification with data to agent: {ex.Message}");
                return false;
            }
        }
        
        #endregion
        
        #region Broadcast Methods
        
        /// <summary>
        /// Broadcast data to multiple agents
        /// </summary>
        public static async Task<Dictionary<string, bool>> BroadcastDataToAgentsAsync(
            string senderAgentHash,
            List<string> targetAgentHashes,
            string dataType,
            object data,
            int timeoutMs = 30000)
        {
            // A null target list throws at .Count below, outside any try, so this method does not
            // turn that case into a false result.
            var results = new Dictionary<string, bool>();
            
            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"📡 Broadcasting {dataType} to {targetAgentHashes.Count} agents");

            // The async lambda only defines the work. The sends start when Task.WhenAll enumerates
            // the sequence, and all of them then run at once through the same cached sender
            // transport.
            var tasks = targetAgentHashes.Select(async targetHash =>
            {
                bool success = await SendDataToAgentAsync(senderAgentHash, targetHash, dataType, data, timeoutMs);
                return new { AgentHash = targetHash, Success = success };
            });

            // WhenAll returns results in input order. Since each SendDataToAgentAsync catches its
            // own errors, one failing target does not stop the others.
            var taskResults = await Task.WhenAll(tasks);
            
            foreach (var result in taskResults)
            {
                // A hash listed twice is sent twice, and the indexer keeps the result from its
                // later position in the list.
                results[result.AgentHash] = result.Success;
            }

            int successCount = results.Count(r => r.Value);
            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"📡 Broadcast complete: {successCount}/{targetAgentHashes.Count} agents received data");

            return results;
        }
        
        /// <summary>
        /// Broadcast notification to multiple agents
        /// </summary>
        public static async Task<Dictionary<string, bool>> BroadcastNotificationToAgentsAsync(
            string senderAgentHash,
            List<string> targetAgentHashes,
            string notificationType,
            string message,
            int timeoutMs = 30000)
        {
            var results = new Dictionary<string, bool>();
            
            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"📡 Broadcasting notification to {targetAgentHashes.Count} agents");

            // Same fan-out as the data broadcast, but each call goes through the basic
            // NotifyAgentAsync and so through the fallback transport.
            var tasks = targetAgentHashes.Select(async targetHash =>
            {
                bool success = await NotifyAgentAsync(senderAgentHash, targetHash, notificationType, message, timeoutMs);
                return new { AgentHash = targetHash, Success = success };
            });

            // Results come back in list order, and a failing notification shows up as false rather
            // than an exception.
            var taskResults = await Task.WhenAll(tasks);
            
            foreach (var result in taskResults)
            {
                results[result.AgentHash] = result.Success;
            }

            int successCount = results.Count(r => r.Value);
            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"📡 Broadcast complete: {successCount}/{targetAgentHashes.Count} agents notified");

            return results;
        }
        
        #endregion
    }
}
