/*
 * Delivers one agent's string-dictionary messages by trying SignalR, then WebSocket, then UDP,
 * stopping at the first step that reports success. Initialize supplies the optional WebSocket and
 * UDP handles; a null handle skips that step. SendMessageAsync returns whether any step succeeded
 * and its name, or "None". GetProtocolStatus and GetProtocolInfo report which steps are currently
 * usable.
 */
using System;
using System.Collections.Generic;
using BRIBERIX.Core.Network.Udp;
using BRIBERIX.Core.Network.WebSocket;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Api;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Device.Subscription
{
    /// <summary>
    /// Agent-to-agent communication transport with SignalR -> WebSocket -> UDP fallback chain
    /// </summary>
    public class AgentCommunicationTransport
    {
        /// <summary>
        /// Identifies the sending agent. It is passed to each SignalR client and written as the
        /// sender on WebSocket and UDP messages.
        /// </summary>
        private readonly string _agentHash;
        private BRIBERIXUdpClient _udpClient;
        private IWebSocketProvider _webSocketProvider;
        
        public AgentCommunicationTransport(string agentHash)
        {
            _agentHash = agentHash;
        }
        
        /// <summary>
        /// Initialize the communication transport chain
        /// </summary>
        public void Initialize(BRIBERIXUdpClient udpClient = null, IWebSocketProvider webSocketProvider = null)
        {
            // Replaces both handles. Passing null for one removes that fallback step for later
            // sends.
            _udpClient = udpClient;
            _webSocketProvider = webSocketProvider;
            
            LoggingHelper<AgentCommunicationTransport>.LogInformation(
                $"Transport initialized - UDP: {_udpClient != null}, WebSocket: {_webSocketProvider != null}");
        }
        
        /// <summary>
        /// Send message with automatic protocol selection and fallback
        /// </summary>
        public async System.Threading.Tasks.Task<(bool success, string protocol)> SendMessageAsync(
            string targetAgentHash,
            string messageType,
            Dictionary<string, string> messageData,
            int timeoutMs = 30000)
        {
            // Try SignalR first
            try
            {
                // A false result falls through to WebSocket without a log. Only an exception logs
                // the warning below.
                bool signalRSuccess = await TrySendViaSignalRAsync(targetAgentHash, messageData, timeoutMs);
                if (signalRSuccess)
                {
                    LoggingHelper<AgentCommunicationTransport>.LogInformation(
                        $"✅ Message sent via SignalR to {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");
                    return (true, "SignalR");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentCommunicationTransport>.LogWarning(
                    $"SignalR failed: {ex.Message}, trying fallback protocols...");
            }
            
            // Fallback to WebSocket if SignalR failed
            if (_webSocketProvider != null)
            {
                // This step runs only when a provider was set. TrySendViaWebSocketAsync still
                // checks whether it is connected.
                try
                {
                    // messageType becomes the WebSocket Action. No timeout is passed, so timeoutMs
                    // limits only the SignalR step.
                    bool webSocketSuccess = await TrySendViaWebSocketAsync(targetAgentHash, messageType, messageData);
                    if (webSocketSuccess)
                    {
                        LoggingHelper<AgentCommunicationTransport>.LogInformation(
                            $"✅ Message sent via WebSocket to {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");
                        return (true, "WebSocket");
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentCommunicationTransport>.LogWarning(
                        $"WebSocket failed: {ex.Message}, trying UDP...");
                }
            }
            
            // Final fallback to UDP broadcast
            if (_udpClient != null)
            {
                try
                {
                    // UDP is synchronous. Success means the message was handed to SendMessage
                    // without an exception; no reply from the target is awaited.
                    bool udpSuccess = TrySendViaUDP(targetAgentHash, messageType, messageData);
                    if (udpSuccess)
                    {
                        LoggingHelper<AgentCommunicationTransport>.LogInformation(
                            $"✅ Message sent via UDP broadcast");
                        return (true, "UDP");
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentCommunicationTransport>.LogError(
                        $"UDP failed: {ex.Message}");
                }
            }
            
            LoggingHelper<AgentCommunicationTransport>.LogError(
                $"❌ All protocols failed for message to {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}...");
            // "None" with false is the only result when every available step fails or is skipped.
            return (false, "None");
        }
        
        /// <summary>
        /// Try sending message via SignalR (primary protocol)
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TrySendViaSignalRAsync(
            string targetAgentHash,
            Dictionary<string, string> messageData,
            int timeoutMs)
        {
            try
            {
                // Builds a fresh client with the admin key for each attempt. Any non-null reply,
                // even an empty list, counts as success.
                var signalRClient = new AgentSignalRClient(ApiHelper.ADMIN_API_KEY, _agentHash);
                var result = await signalRClient.SendCommandAsync(targetAgentHash, messageData, timeoutMs);
                return result != null;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Try sending message via WebSocket (secondary protocol)
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TrySendViaWebSocketAsync(
            string targetAgentHash,
            string messageType,
            Dictionary<string, string> messageData)
        {
            try
            {
                if (_webSocketProvider == null) return false;
                
                // Check WebSocket connection status
                if (!_webSocketProvider.IsClient.GetValueOrDefault() && !_webSocketProvider.IsServer.GetValueOrDefault())
                {
                    LoggingHelper<AgentCommunicationTransport>.LogWarning("WebSocket not connected");
                    return false;
                }
                
                // The whole dictionary is serialized into Message, while sender and target travel
                // in their own fields.
                var wsMessage = new GenericWebSocketMessageModel
                {
                    Action = messageType,
                    AgentHashFrom = _agentHash,
                    AgentHashTo = targetAgentHash,
                    Message = JsonConvert.SerializeObject(messageData)
                };
                
                await _webSocketProvider.SendAsync(wsMessage);
                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentCommunicationTransport>.LogError($"WebSocket send error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Try sending message via UDP broadcast (tertiary protocol)
        /// </summary>
        private bool TrySendViaUDP(
            string targetAgentHash,
            string messageType,
            Dictionary<string, string> messageData)
        {
            try
            {
                // A missing client or NetworkOk being false makes the step fail quietly, without a
                // log.
                if (_udpClient == null || !_udpClient.NetworkOk) return false;
                
                // The UDP model has no target field, so the target and the data are nested inside
                // Message as {"TargetAgentHash":…,"Data":{…}}. The model is then serialized again,
                // which leaves Message as a JSON string inside JSON.
                var udpMessage = new GenericUdpMessageModel
                {
                    Action = messageType,
                    AgentHash = _agentHash,
                    Message = JsonConvert.SerializeObject(new
                    {
                        TargetAgentHash = targetAgentHash,
                        Data = messageData
                    })
                };
                
                string messageJson = JsonConvert.SerializeObject(udpMessage);
                _udpClient.SendMessage(messageJson);
                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentCommunicationTransport>.LogError($"UDP send error: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Get protocol capabilities status
        /// </summary>
        public Dictionary<string, bool> GetProtocolStatus()
        {
            // The WebSocket and UDP entries use the same checks the send steps apply. SignalR is
            // reported true without any check.
            return new Dictionary<string, bool>
            {
                { "SignalR", true }, // Always available as primary protocol
                { "WebSocket", _webSocketProvider != null && (_webSocketProvider.IsClient.GetValueOrDefault() || _webSocketProvider.IsServer.GetValueOrDefault()) },
                { "UDP", _udpClient != null && _udpClient.NetworkOk }
            };
        }
        
        /// <summary>
        /// Get human-readable protocol status
        /// </summary>
        public string GetProtocolInfo()
        {
            // Reuses GetProtocolStatus so the text and the dictionary cannot disagree.
            var status = GetProtocolStatus();
            var info = new List<string>
            {
                $"Agent Communication Transport Status:",
                $"  SignalR: {(status["SignalR"] ? "Available" : "Unavailable")} (Primary)",
                $"  WebSocket: {(status["WebSocket"] ? "Connected" : "Disconnected")} (Fallback 1)",
                $"  UDP: {(status["UDP"] ? "Ready" : "Not Ready")} (Fallback 2)"
            };
            
            // Add UDP network interface info if available
            if (_udpClient != null && _udpClient.NetworkOk)
            {
                // The interface details appear only when UDP is ready, the same condition as the
                // "Ready" label.
                info.Add($"  UDP Network Info:");
                info.Add($"    {_udpClient.GetNetworkInterfaceInfo()}");
            }
            
            // Joins the lines with the platform newline, giving one multi-line string.
            return string.Join(Environment.NewLine, info);
        }
    }
}
