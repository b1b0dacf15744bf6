/*
 * Lets agents on the local network announce themselves and exchange JSON-serialized RMMessage
 * values through a UDP client on port 58771. The constructor opens the firewall for the current
 * executable, creates the client and subscribes a callback. That callback deserializes each
 * received message and passes it to HandleReceivedMessage, which drops the agent's own messages
 * and those from incompatible environments, then raises one typed event per message type.
 * StartListening begins reception and StartBroadcastHeartbeat starts a background loop that
 * announces the agent every minute. The Send methods stamp outgoing messages with this agent's id
 * and environment. Stop halts the loop and the client, and Dispose also releases them and clears
 * all subscribers.
 */
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Network.Udp;
using System.Net;
using System.Text.Json;

namespace BRIBERIX.Core.Agent.Link
{
    public class NetworkDiscovery : IDisposable
    {
        private const int Port = 58771;
        private string agentId;

        /// <summary>
        /// Shared by the heartbeat loop, Stop and Dispose; cancelling it interrupts the loop's wait
        /// and ends the loop.
        /// </summary>
        private CancellationTokenSource _heartbeatCts;
        /// <summary>
        /// Set by Dispose. SendMessage and HandleReceivedMessage check it and do nothing once it is
        /// true.
        /// </summary>
        private bool _disposed = false;

        private BRIBERIXUdpClient briberixUdpClient;

        /// <summary>
        /// Raised from HandleReceivedMessage inside the UDP client's callback. Handlers get the
        /// whole message, including TargetAgentId, which is not filtered on here.
        /// </summary>
        public event Action<RMMessage>? OnHeartbeatReceived;
        public event Action<RMMessage>? OnStatusUpdateReceived;
        public event Action<RMMessage>? OnCommandReceived;
        public event Action<RMMessage>? OnResponseReceived;
        public event Action<RMMessage>? OnProducerDiscoveryReceived;
        public event Action<RMMessage>? OnProducerDiscoveryResponseReceived;

        /// <summary>
        /// Exceptions anywhere in setup are logged, not rethrown, so the instance can exist without
        /// a UDP client or token source.
        /// </summary>
        public NetworkDiscovery(string agentId)
        {
            try
            {
                // The firewall rules are requested for the path of the running executable before
                // the UDP client is created.
                FirewallManager firewallManager = new FirewallManager();
                firewallManager.AddFirewallRule(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName,
                    "BRIBERIX Agent Link");

                this.agentId = agentId;
                briberixUdpClient = new BRIBERIXUdpClient(Port);
                _heartbeatCts = new CancellationTokenSource();

                // Payloads that do not deserialize as RMMessage JSON are dropped silently by the
                // empty catch. No sender endpoint is available here, so null is passed.
                briberixUdpClient.OnMessageReceived += (message) =>
                {
                    try
                    {
                        RMMessage receivedMessage = JsonSerializer.Deserialize<RMMessage>(message);
                        HandleReceivedMessage(receivedMessage, null);
                    }
                    catch (Exception)
                    {
                    }
                };
            }
            catch (Exception ex)
            {
                LoggingHelper<NetworkDiscovery>.LogError($"Exception in NetworkDiscovery: {ex.Message}, " +
                $"Stack Trace: {ex.StackTrace}",false);
                if (ex.InnerException != null)
                {
                    LoggingHelper<NetworkDiscovery>.LogError($"Inner Exception: {ex.InnerException.Message}, Stack Trace: {ex.InnerException.StackTrace}",false);
                }
            }
        }

        /// <summary>
        /// Does nothing if the UDP client reports no usable network: no loop starts and nothing is
        /// logged. Each successful call starts its own background loop sharing _heartbeatCts.
        /// </summary>
        public void StartBroadcastHeartbeat()
        {
            if (!briberixUdpClient.NetworkOk)
            {
                return;
            }

            try
            {
                LoggingHelper<NetworkDiscovery>.LogInformation("Multi-NIC Network Discovery: Starting heartbeat broadcast across all active network interfaces");
                LoggingHelper<NetworkDiscovery>.LogInformation(briberixUdpClient.GetNetworkInterfaceInfo());
                
                // The token is also passed to Task.Run, so the loop never starts if Stop has
                // already cancelled it.
                Task.Run(async () =>
                {
                    // Checked once per iteration. Stop sets IsShuttingDown and cancels the token,
                    // and Dispose calls Stop.
                    while (!_heartbeatCts.Token.IsCancellationRequested && !briberixUdpClient.IsShuttingDown)
                    {
                        try
                        {
                            RMMessage message = new RMMessage(
                            MessageType.Heartbeat, 
                            agentId, 
                            $"I'm alive!",
                            null,
                            null,
                            EnvironmentHelper.CurrentEnvironmentString);

                            SendMessage(message);
                            // Because the delay waits on the token, Stop interrupts the 60-second
                            // pause at once, and the resulting OperationCanceledException ends the
                            // loop below.
                            await Task.Delay(60000, _heartbeatCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<NetworkDiscovery>.LogError($"Error in broadcasting heartbeat: {ex}");
                            // After an error the loop backs off for four minutes instead of one. A
                            // cancellation during this wait throws out of the catch block and ends
                            // the task.
                            await Task.Delay(240000, _heartbeatCts.Token);
                        }
                    }
                }, _heartbeatCts.Token);
            }
            catch (Exception ex)
            {
                LoggingHelper<NetworkDiscovery>.LogError($"Error in StartBroadcastHeartbeat: {ex}",false);
            }
        }

        /// <summary>
        /// Reception starts separately from construction, so subscribe to the events before calling
        /// this to receive every message from the start.
        /// </summary>
        public void StartListening()
        {
            briberixUdpClient.StartListening();
        }


        public void SendStatusUpdate(string status)
        {
            RMMessage message = new RMMessage(
                MessageType.StatusUpdate,
                agentId,
                status,
                null,
                null,
                EnvironmentHelper.CurrentEnvironmentString);
            SendMessage(message);
        }

        /// <summary>
        /// Sets TargetAgentId so receivers can tell which agent the command is meant for. Receiving
        /// instances still raise OnCommandReceived for it whatever the target.
        /// </summary>
        public void SendCommand(string targetAgentId, string command)
        {
            RMMessage message = new RMMessage(
                MessageType.Command,
                agentId,
                command,
                targetAgentId,
                null,
                EnvironmentHelper.CurrentEnvironmentString);
            SendMessage(message);
        }

        /// <summary>
        /// Leaves TargetAgentId null, so the command names no particular agent.
        /// </summary>
        public void SendCommand(string command)
        {
            RMMessage message = new RMMessage(
                MessageType.Command,
                agentId,
                command,
                null,
                null,
                EnvironmentHelper.CurrentEnvironmentString);
            SendMessage(message);
        }

        /// <summary>
        /// The reply text becomes the payload and responseCommand travels in ResponseCommand,
        /// letting the receiver match the answer to the command it sent.
        /// </summary>
        public void SendResponse(string targetAgentId, string responseCommand, string response)
        {
            RMMessage message = new RMMessage(
                MessageType.Response,
                agentId,
                response,
                targetAgentId,
                responseCommand,
                EnvironmentHelper.CurrentEnvironmentString);
            SendMessage(message);
        }

        /// <summary>
        /// Messages are dropped without logging when the network is unavailable or after disposal.
        /// </summary>
        private void SendMessage(RMMessage message)
        {
            if (!briberixUdpClient.NetworkOk || _disposed)
                return;
            
            try
            {
                string json = JsonSerializer.Serialize(message);
                briberixUdpClient.SendMessage(json);
            }
            catch (Exception ex)
            {
                LoggingHelper<NetworkDiscovery>.LogError($"Error in sending message: {ex}");
            }
        }

        private void HandleReceivedMessage(RMMessage message, IPEndPoint senderEndPoint)
        {
            if (!briberixUdpClient.NetworkOk || _disposed)
                return;

            try
            {
                // Messages carrying this agent's own id are ignored, so the agent never reacts to
                // its own heartbeats or commands.
                if (message.AgentId == agentId)
                {
                    return;
                }

                // A sender that sets no Environment is treated as "Production". Its messages are
                // accepted only where EnvironmentHelper considers Production compatible with the
                // current environment.
                string sourceEnvironment = string.IsNullOrEmpty(message.Environment) ? "Production" : message.Environment;
                string currentEnvironment = EnvironmentHelper.CurrentEnvironmentString;
                
                if (!EnvironmentHelper.AreEnvironmentsCompatible(sourceEnvironment, currentEnvironment))
                {
                    LoggingHelper<NetworkDiscovery>.LogInformation($"Ignoring message from {message.AgentId} (Environment: {sourceEnvironment}) - we are in {currentEnvironment} environment");
                    return;
                }

                LoggingHelper<NetworkDiscovery>.LogInformation($"Processing message from {message.AgentId} (Environment: {sourceEnvironment}) - compatible with our {currentEnvironment} environment");

                // Each event runs before its log line. An exception from a handler skips that log
                // entry and is caught and logged below.
                switch (message.Type)
                {
                    case MessageType.Heartbeat:
                        OnHeartbeatReceived?.Invoke(message);
                        LoggingHelper<NetworkDiscovery>.LogInformation($"Heartbeat received from {message.AgentId} ({message.Environment}): {message.Payload}");
                        break;

                    case MessageType.StatusUpdate:
                        OnStatusUpdateReceived?.Invoke(message);
                        LoggingHelper<NetworkDiscovery>.LogInformation($"Status update from {message.AgentId} ({message.Environment}): {message.Payload}");
                        break;

                    case MessageType.Command:
                        OnCommandReceived?.Invoke(message);
                        LoggingHelper<NetworkDiscovery>.LogInformation($"Command received from {message.AgentId} ({message.Environment}): {message.Payload}");
                        break;

                    case MessageType.Response:
                        OnResponseReceived?.Invoke(message);
                        LoggingHelper<NetworkDiscovery>.LogInformation($"Response received from {message.AgentId} ({message.Environment}): {message.Payload}");
                        break;

                    case MessageType.ProducerDiscovery:
                        OnProducerDiscoveryReceived?.Invoke(message);
                        LoggingHelper<NetworkDiscovery>.LogInformation($"Producer discovery request from {message.AgentId} ({message.Environment}): {message.Payload}");
                        break;

                    case MessageType.ProducerDiscoveryResponse:
                        OnProducerDiscoveryResponseReceived?.Invoke(message);
                        LoggingHelper<NetworkDiscovery>.LogInformation($"Producer discovery response from {message.AgentId} ({message.Environment}): {message.Payload}");
                        break;

                    // Numeric type values that the enum does not define are accepted by
                    // System.Text.Json, land here and raise no event.
                    default:
                        LoggingHelper<NetworkDiscovery>.LogWarning($"Unknown message type from {message.AgentId}");
                        break;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<NetworkDiscovery>.LogError($"Error in HandleReceivedMessage: {ex}");
            }
        }

        /// <summary>
        /// The token is cancelled and IsShuttingDown set before the client is stopped, so the
        /// heartbeat loop exits rather than sending through a stopped client. Stop may be called
        /// again until the instance is disposed.
        /// </summary>
        public void Stop()
        {
            if (_disposed)
                return;

            _heartbeatCts?.Cancel();
            briberixUdpClient.IsShuttingDown = true;
            briberixUdpClient.Stop();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Stop();
                // Disposed only after Stop has cancelled it, since cancelling a disposed
                // CancellationTokenSource throws.
                _heartbeatCts?.Dispose();
                briberixUdpClient?.Dispose();
                
                // Clearing the events drops this instance's references to its subscribers.
                OnHeartbeatReceived = null;
                OnStatusUpdateReceived = null;
                OnCommandReceived = null;
                OnProducerDiscoveryReceived = null;
                OnProducerDiscoveryResponseReceived = null;
                OnResponseReceived = null;
            }

            // Set even when disposing is false, so every later call returns early.
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared here; the call follows the standard dispose pattern for
            // derived types that might add one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns a fixed text when construction failed before the UDP client was created.
        /// </summary>
        public string GetNetworkInterfaceInfo()
        {
            if (briberixUdpClient != null)
            {
                return briberixUdpClient.GetNetworkInterfaceInfo();
            }
            return "Network interface information not available - UDP client not initialized";
        }
    }
}
