using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Hash;
using System.Net.Sockets;
using BRIBERIX.Core.Helper;


namespace BRIBERIX.Core.Network.WebSocket
{

    /// <summary>
    /// Represents a WebSocket server that listens for incoming connections and handles WebSocket requests.
    /// </summary>
    public class WebSocketServer
    {
        readonly HttpListener _httpListener;
        readonly int _port;
        bool _isRunning;
        
        /// <summary>
        /// Gets the port number that the WebSocket server is listening on.
        /// </summary>
        public int Port => _port;

        /// <summary>
        /// Gets a value indicating whether the WebSocket server is currently running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                try
                {
                    return _isRunning && _httpListener != null && _httpListener.IsListening && TestListenerHealth();
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
                catch (Exception ex)
                {
                    LoggingHelper<WebSocketServer>.LogError($"[WebSocket] Error checking server state: {ex.Message}");
                    return false;
                }
            }
        }

        private bool TestListenerHealth()
        {
            try
            {
                return _httpListener.Prefixes.Count > 0;
            }
            catch
            {
                return false;
            }
        }
        readonly List<System.Net.WebSockets.WebSocket> _clients = new List<System.Net.WebSockets.WebSocket>();
        readonly Dictionary<System.Net.WebSockets.WebSocket, string> _clientAgentHashes = new Dictionary<System.Net.WebSockets.WebSocket, string>(); // Track client agent hashes
        public bool IsShuttingDown { get; set; } = false; // Flag to indicate server is shutting down
        
        // Configurable buffer size for message reception (default 512KB)
        public int BufferSize { get; set; } = (int)(0.5 * 1024 * 1024); // 512KB default for message buffer
        
        // Configurable broadcast behavior for echo tests (default false for production)
        public bool BroadcastToSender { get; set; } = false;
        
        // Client connection health tracking
        readonly Dictionary<System.Net.WebSockets.WebSocket, DateTime> _clientLastActivity = new Dictionary<System.Net.WebSockets.WebSocket, DateTime>();
        
        // Client-specific synchronization for broadcasting
        readonly Dictionary<System.Net.WebSockets.WebSocket, SemaphoreSlim> _clientSemaphores = new Dictionary<System.Net.WebSockets.WebSocket, SemaphoreSlim>();
        readonly Dictionary<System.Net.WebSockets.WebSocket, System.Collections.Concurrent.ConcurrentQueue<byte[]>> _clientMessageQueues = new Dictionary<System.Net.WebSockets.WebSocket, System.Collections.Concurrent.ConcurrentQueue<byte[]>>();
        readonly CancellationTokenSource _shutdownCts = new CancellationTokenSource();
        
        // Server agent hash for internal message handling
        public string ServerAgentHash { get; set; } = string.Empty;

        /// <summary>
        /// Initializes a new instance of the WebSocketServer class with the specified port.
        /// </summary>
        /// <param name="port">The port number to listen on.</param>
        public WebSocketServer(int port)
        {
            _port = port;
            _httpListener = new HttpListener();
            _httpListener.Prefixes.Add($"http://+:{port}/ws/");
        }

        /// <summary>
        /// Starts the WebSocket server and begins listening for incoming connections.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task StartAsync()
        {
            NetworkHelper.RegisterUrlAcl(_port);
                
            _isRunning = true;
            _httpListener.Start();
            LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Server running on port {_port}");

            while (_isRunning && !IsShuttingDown)
            {
                try
                {
                    var context = await _httpListener.GetContextAsync();
                    if (context.Request.IsWebSocketRequest)
                    {
                        LoggingHelper<WebSocketServer>.LogInformation("[WebSocket] WebSocket request detected. Accepting connection...");
                        _ = Task.Run(() => HandleClientAsync(context));
                    }
                    else
                    {
                        LoggingHelper<WebSocketServer>.LogInformation("[WebSocket] Rejected NON-WebSocket request.");
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    _isRunning = false;
                    IsShuttingDown = true;
                }
            }
            
            _isRunning = false;
            IsShuttingDown = true;
        }

        /// <summary>
        /// Handles a client WebSocket connection asynchronously.
        /// </summary>
        /// <param name="context">The HTTP listener context for the client connection.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        async Task HandleClientAsync(HttpListenerContext context)
        {
            System.Net.WebSockets.WebSocket? webSocket = null;
            try
            {
                var webSocketContext = await context.AcceptWebSocketAsync(null);
                webSocket = webSocketContext.WebSocket;

                lock (_clients)
                {
                    _clients.Add(webSocket);
                    _clientLastActivity[webSocket] = DateTime.UtcNow;
                }
                
                LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Client Connected! Total Clients: {_clients.Count}");
                byte[] buffer = new byte[BufferSize];
                var messageBuffer = new List<byte>();
                int fragmentCount = 0;

                LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Starting message receive loop with buffer size: {BufferSize} bytes");

                while (webSocket.State == WebSocketState.Open && _isRunning && !IsShuttingDown)
                {
                    try
                    {
                        if (webSocket.State != WebSocketState.Open)
                        {
                            LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Connection state changed to {webSocket.State}, exiting receive loop");
                            break;
                        }

                        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCts.Token);
                        timeoutCts.CancelAfter(TimeSpan.FromSeconds(30)); // 30 second timeout for receive operations
                        
                        var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), timeoutCts.Token);
                        
                        // Update client activity
                        lock (_clients)
                        {
                            _clientLastActivity[webSocket] = DateTime.UtcNow;
                        }
                        
                        LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Received frame - Type: {result.MessageType}, Count: {result.Count}, EndOfMessage: {result.EndOfMessage}");
                        
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            LoggingHelper<WebSocketServer>.LogInformation("[WebSocket] Client disconnected.");
                            break;
                        }

                        messageBuffer.AddRange(buffer.Take(result.Count));
                        fragmentCount++;
                        
                        LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Fragment {fragmentCount}: Added {result.Count} bytes to buffer (Total buffer size: {messageBuffer.Count} bytes)");

                        if (result.EndOfMessage)
                        {
                            string message = Encoding.UTF8.GetString(messageBuffer.ToArray());
                            LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Received complete message after {fragmentCount} fragments ({messageBuffer.Count} bytes total)");
                            
                            // Log message preview for debugging
                            string messagePreview = message.Length > 200 ? message.Substring(0, 200) + "... [truncated]" : message;
                            LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Message preview: {messagePreview}");
                            
                            messageBuffer.Clear();
                            fragmentCount = 0;

                            if (message.ToLower() == "dump")
                            {
                                LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Dump command received. Connected clients:");
                                lock (_clients)
                                {
                                    foreach (var clientHash in _clientAgentHashes.Values)
                                    {
                                        LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Connected Client Hash: {clientHash}");
                                    }
                                    LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Total connected clients: {_clients.Count}");
                                }
                            }
                            else if (message.ToLower() == "get_connected_agents")
                            {
                                LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Get connected agents request received");
                                
                                // Send back list of connected agent hashes
                                string response;
                                lock (_clients)
                                {
                                    var connectedAgents = new List<string>(_clientAgentHashes.Values);
                                    
                                    // Add server agent hash if not already in list
                                    var serverAgentHash = HashHelper.GenerateUniqueAgentHash();
                                    if (!connectedAgents.Contains(serverAgentHash))
                                    {
                                        connectedAgents.Add(serverAgentHash);
                                        LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Added server agent hash to available agents: {serverAgentHash}");
                                    }
                                    
                                    response = System.Text.Json.JsonSerializer.Serialize(new
                                    {
                                        messageType = "connected_agents_response",
                                        agents = connectedAgents,
                                        count = connectedAgents.Count
                                    });
                                }
                                
                                byte[] responseBuffer = Encoding.UTF8.GetBytes(response);
                                await webSocket.SendAsync(new ArraySegment<byte>(responseBuffer), WebSocketMessageType.Text, true, _shutdownCts.Token);
                                LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Sent connected agents response: {response}");
                            }
                            else if (message != "ping")
                            {
                                // Track client agent hash if message contains agentHashFrom
                                try
                                {
                                    // Try to parse as GenericWebSocketMessageModel first (proper JSON format)
                                    var messageObj = System.Text.Json.JsonSerializer.Deserialize<GenericWebSocketMessageModel>(message);
                                    if (messageObj != null && !string.IsNullOrEmpty(messageObj.AgentHashFrom))
                                    {
                                        lock (_clients)
                                        {
                                            _clientAgentHashes[webSocket] = messageObj.AgentHashFrom;
                                        }
                                        
                                        // Handle FRAGMENT_MESSAGE routing
                                        if (messageObj.Action == "FRAGMENT_MESSAGE")
                                        {
                                            await HandleFragmentMessageAsync(message, messageObj, webSocket);
                                        }
                                        else
                                        {
                                            await BroadcastMessageAsync(message, webSocket, BroadcastToSender);
                                        }
                                    }
                                    else
                                    {
                                        // If not valid model or missing agent hash, broadcast as-is
                                        await BroadcastMessageAsync(message, webSocket, BroadcastToSender);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // If JSON parsing fails, broadcast as-is
                                    LoggingHelper<WebSocketServer>.LogError($"[WebSocket] Error processing message: {ex.Message}");
                                    await BroadcastMessageAsync(message, webSocket, BroadcastToSender);
                                }
                            }
                        }
                        else
                        {
                            LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Received partial message fragment ({result.Count} bytes), buffer total: {messageBuffer.Count} bytes, waiting for more...");
                        }

                        // Check for other servers periodically
                        if (await DiscoverOtherServersAsync())
                        {
                            LoggingHelper<WebSocketServer>.LogInformation("[WebSocket] Another server found. Stopping this server.");
                            _isRunning = false;
                            IsShuttingDown = true;
                            await StopAsync();
                            break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        LoggingHelper<WebSocketServer>.LogInformation("[WebSocket] Operation cancelled (timeout or server shutdown)");
                        break;
                    }
                    catch (WebSocketException wsEx)
                    {
                        if (wsEx.WebSocketErrorCode.ToString() == "Success")
                        {
                            LoggingHelper<WebSocketServer>.LogWarning($"[WebSocket] WebSocket connection event during message processing: {wsEx.Message} (WebSocketErrorCode: {wsEx.WebSocketErrorCode})");
                            break;
                        }
                        else
                        {
                            LoggingHelper<WebSocketServer>.LogError($"[WebSocket] WebSocket error during message processing: {wsEx.Message} (WebSocketErrorCode: {wsEx.WebSocketErrorCode})");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<WebSocketServer>.LogError($"[WebSocket] Unexpected error during client message processing: {ex.Message}");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<WebSocketServer>.LogError($"[WebSocket] Error handling client: {ex.Message}");
            }
            finally
            {
                if (webSocket != null)
                {
                    lock (_clients)
                    {
                        _clients.Remove(webSocket);
                        _clientAgentHashes.Remove(webSocket); // Remove agent hash tracking
                        _clientLastActivity.Remove(webSocket); // Remove activity tracking
                        _clientSemaphores.Remove(webSocket); // Remove client semaphore
                        _clientMessageQueues.Remove(webSocket); // Remove message queue
                        LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Client removed. Active Clients: {_clients.Count}");
                    }
                    
                    try
                    {
                        if (webSocket.State == WebSocketState.Open || webSocket.State == WebSocketState.CloseReceived)
                        {
                            using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                            await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", closeCts.Token);
                        }
                    }
                    catch (WebSocketException wsEx)
                    {
                        LoggingHelper<WebSocketServer>.LogWarning($"[WebSocket] WebSocket already closed: {wsEx.Message} (WebSocketErrorCode: {wsEx.WebSocketErrorCode})");
                    }
                    catch (OperationCanceledException)
                    {
                        LoggingHelper<WebSocketServer>.LogInformation("[WebSocket] Close operation timed out");
                    }
                    catch (Exception closeEx)
                    {
                        LoggingHelper<WebSocketServer>.LogWarning($"[WebSocket] Connection already closed: {closeEx.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Broadcasts a message to all connected WebSocket clients.
        /// </summary>
        /// <param name="message">The message to be broadcasted.</param>
        /// <param name="sender">The WebSocket client that sent the message. Defaults to null.</param>
        /// <param name="broadcastToSender">Whether to echo the message back to the sender. Defaults to true.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task BroadcastMessageAsync(string message, System.Net.WebSockets.WebSocket? sender = null, bool broadcastToSender = true)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(message);
            
            lock (_clients)
            {
                foreach (var client in _clients)
                {
                    if ((broadcastToSender || client != sender) && client.State == WebSocketState.Open)
                    {
                        // Initialize client-specific queue and semaphore if they don't exist
                        if (!_clientMessageQueues.ContainsKey(client))
                        {
                            _clientMessageQueues[client] = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
                            _clientSemaphores[client] = new SemaphoreSlim(1, 1);
                        }
                        
                        // Add message to client's queue
                        _clientMessageQueues[client].Enqueue(buffer);
                        
                        // Start processing the queue for this client if not already running
                        _ = ProcessClientQueueAsync(client);
                    }
                }
            }
        }
        
        /// <summary>
        /// Handles a FRAGMENT_MESSAGE by routing it to the target agent.
        /// </summary>
        /// <param name="message">The original message JSON.</param>
        /// <param name="messageObj">The parsed GenericWebSocketMessageModel.</param>
        /// <param name="sender">The WebSocket client that sent the message.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        async Task HandleFragmentMessageAsync(string message, GenericWebSocketMessageModel messageObj, System.Net.WebSockets.WebSocket sender)
        {
            try
            {
                var fragmentMessage = FragmentMessageModel.FromJson(messageObj.Message);
                var targetAgentHash = fragmentMessage.TargetAgentHash;
                
                LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] FRAGMENT_MESSAGE from {messageObj.AgentHashFrom} to {targetAgentHash}");
                
                // If target agent hash is empty, broadcast to all (shouldn't happen, but handle it)
                if (string.IsNullOrEmpty(targetAgentHash))
                {
                    LoggingHelper<WebSocketServer>.LogWarning($"[WebSocket] FRAGMENT_MESSAGE has no target agent hash, broadcasting to all");
                    await BroadcastMessageAsync(message, sender, BroadcastToSender);
                    return;
                }
                
                // Find the target agent's WebSocket client
                System.Net.WebSockets.WebSocket? targetClient = null;
                lock (_clients)
                {
                    foreach (var kvp in _clientAgentHashes)
                    {
                        if (kvp.Value == targetAgentHash)
                        {
                            targetClient = kvp.Key;
                            break;
                        }
                    }
                }
                
                // Send message only to target agent
                if (targetClient != null && targetClient.State == WebSocketState.Open)
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(message);
                    
                    // Initialize client-specific queue and semaphore if they don't exist
                    if (!_clientMessageQueues.ContainsKey(targetClient))
                    {
                        _clientMessageQueues[targetClient] = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
                        _clientSemaphores[targetClient] = new SemaphoreSlim(1, 1);
                    }
                    
                    // Add message to target client's queue
                    _clientMessageQueues[targetClient].Enqueue(buffer);
                    
                    // Start processing the queue for target client
                    _ = ProcessClientQueueAsync(targetClient);
                    
                    LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] FRAGMENT_MESSAGE routed to target agent {targetAgentHash}");
                }
                else
                {
                    // Check if target is the server agent
                    if (!string.IsNullOrEmpty(ServerAgentHash) && targetAgentHash == ServerAgentHash)
                    {
                        LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] FRAGMENT_MESSAGE target is this server agent, processing locally");
                        
                        // Route to server agent's FragmentMessageRouter
                        try
                        {
                            var fragmentRouterType = Type.GetType("BRIBERIX.Core.Agent.Runtime.JobFragments.FragmentMessageRouter, BRIBERIX.Core.Agent.Runtime");
                            if (fragmentRouterType != null)
                            {
                                var routeMethod = fragmentRouterType.GetMethod("RouteFragmentMessage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                                if (routeMethod != null)
                                {
                                    routeMethod.Invoke(null, new object[] { message });
                                    LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] FRAGMENT_MESSAGE processed locally by server agent");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<WebSocketServer>.LogError($"[WebSocket] Error processing FRAGMENT_MESSAGE locally: {ex.Message}");
                        }
                    }
                    else
                    {
                        LoggingHelper<WebSocketServer>.LogWarning($"[WebSocket] Target agent {targetAgentHash} not found or not connected, message dropped");
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<WebSocketServer>.LogError($"[WebSocket] Error handling FRAGMENT_MESSAGE: {ex.Message}");
                // Fallback to broadcast on error
                await BroadcastMessageAsync(message, sender, BroadcastToSender);
            }
        }
        
        /// <summary>
        /// Processes the message queue for a specific client with proper synchronization.
        /// </summary>
        /// <param name="client">The WebSocket client whose queue to process.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        async Task ProcessClientQueueAsync(System.Net.WebSockets.WebSocket client)
        {
            var semaphore = _clientSemaphores[client];
            var queue = _clientMessageQueues[client];
            
            // Acquire the semaphore to ensure only one send operation per client
            await semaphore.WaitAsync();
            try
            {
                while (queue.TryDequeue(out byte[]? message))
                {
                    try
                    {
                        await client.SendAsync(new ArraySegment<byte>(message), 
                            WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch (Exception sendEx)
                    {
                        LoggingHelper<WebSocketServer>.LogError($"[WebSocket] Error sending message: {sendEx.Message}");
                        // Continue processing other messages even if one fails
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Stops the WebSocket server and closes all connected client connections.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task StopAsync()
        {
            try
            {
                IsShuttingDown = true;
                _isRunning = false;
                
                // Cancel shutdown token
                _shutdownCts.Cancel();
                
                if (_httpListener != null && _httpListener.IsListening)
                {
                    _httpListener.Stop();
                    _httpListener.Close();
                }
                
                // Wait longer for listener to stop accepting connections
                var circuit = 20; // 10 seconds max
                while (_httpListener?.IsListening == true && circuit > 0)
                {
                    await Task.Delay(500);
                    circuit--;
                }
                
                if (_httpListener?.IsListening == true)
                {
                    LoggingHelper<WebSocketServer>.LogError($"[WebSocket] Server failed to stop listening.");
                }

                // Close all WebSocket connections with proper timeout
                List<System.Net.WebSockets.WebSocket> clientsToClose;
                lock (_clients)
                {
                    clientsToClose = new List<System.Net.WebSockets.WebSocket>(_clients);
                    _clients.Clear();
                }

                // Close connections in parallel with timeout
                var closeTasks = new List<Task>();
                foreach (var client in clientsToClose)
                {
                    if (client.State == WebSocketState.Open)
                    {
                        closeTasks.Add(Task.Run(async () =>
                        {
                            try
                            {
                                using var cts = new CancellationTokenSource(5000); // 5 second timeout per connection
                                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Server shutting down", cts.Token);
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper<WebSocketServer>.LogWarning($"[WebSocket] Client connection already closed during shutdown: {ex.Message}");
                            }
                        }));
                    }
                }

                // Wait for all connection close operations with timeout
                if (closeTasks.Any())
                {
                    await Task.WhenAll(closeTasks).WaitAsync(TimeSpan.FromSeconds(10));
                }

                // Clean up resources
                _clientSemaphores.Clear();
                _clientMessageQueues.Clear();
                _clientAgentHashes.Clear();
                _shutdownCts.Dispose();
                
                LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Server stopped.");
            }
            catch (Exception ex)
            {
                LoggingHelper<WebSocketServer>.LogError($"[WebSocket] Error during server shutdown: {ex.Message}");
                throw;
            }
            finally
            {
                // Force garbage collection to release resources
                try
                {
                    GC.Collect();
                }
                catch (Exception)
                {
                    // Ignore GC errors
                }
            }
        }

        /// <summary>
        /// Discovers other servers on the network using UDP broadcast.
        /// </summary>
        /// <param name="timeoutMs">The timeout in milliseconds for the discovery operation.</param>
        /// <returns>True if another server is discovered, false otherwise.</returns>
        async Task<bool> DiscoverOtherServersAsync(int timeoutMs = 5000)
        {
            using UdpClient udpClient = new UdpClient();
            udpClient.EnableBroadcast = true;

            byte[] requestMessage = Encoding.UTF8.GetBytes("WHO_IS_SERVER");
            await udpClient.SendAsync(requestMessage, requestMessage.Length, new IPEndPoint(IPAddress.Broadcast, NetworkHelper.LOCAL_UDP_DISCOVERY_PORT));

            string ownIpAddress = GetLocalIpAddress(); // Own IP address to compare with discovered servers
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                var receiveTask = udpClient.ReceiveAsync();
                var completedTask = await Task.WhenAny(receiveTask, Task.Delay(timeoutMs, cts.Token));

                if (completedTask == receiveTask)
                {
                    var receivedResult = await receiveTask;
                    string receivedIpAddress = Encoding.UTF8.GetString(receivedResult.Buffer);

                    if (receivedIpAddress != ownIpAddress)
                    {
                        // Another server discovered, should stop
                        return true;
                    }
                }
            }
            catch (SocketException ex)
            {
                LoggingHelper<WebSocketServer>.LogError($"UDP discovery error: {ex.Message}");
            }
            return false;
        }

        string GetLocalIpAddress()
        {
            foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return "127.0.0.1";
        }

        /// <summary>
        /// Gets a list of currently connected client agent hashes.
        /// </summary>
        /// <returns>List of agent hashes for connected clients.</returns>
        public List<string> GetConnectedClients()
        {
            lock (_clients)
            {
                return new List<string>(_clientAgentHashes.Values);
            }
        }

        /// <summary>
        /// Gets connected clients with their last activity time.
        /// </summary>
        /// <returns>Dictionary of agent hashes with last activity timestamps.</returns>
        public Dictionary<string, DateTime> GetConnectedClientsWithActivity()
        {
            lock (_clients)
            {
                var result = new Dictionary<string, DateTime>();
                foreach (var client in _clients)
                {
                    if (_clientAgentHashes.TryGetValue(client, out string? agentHash) && 
                        _clientLastActivity.TryGetValue(client, out DateTime lastActivity))
                    {
                        result[agentHash] = lastActivity;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Gets clients that have been active within the specified timeframe.
        /// </summary>
        /// <param name="withinMinutes">Time window in minutes to check for activity.</param>
        /// <returns>List of recently active agent hashes.</returns>
        public List<string> GetRecentlyActiveClients(int withinMinutes = 5)
        {
            var cutoffTime = DateTime.UtcNow.AddMinutes(-withinMinutes);
            lock (_clients)
            {
                var activeClients = new List<string>();
                foreach (var client in _clients)
                {
                    if (_clientAgentHashes.TryGetValue(client, out string? agentHash) && 
                        _clientLastActivity.TryGetValue(client, out DateTime lastActivity) && 
                        lastActivity >= cutoffTime && 
                        client.State == WebSocketState.Open)
                    {
                        activeClients.Add(agentHash);
                    }
                }
                return activeClients;
            }
        }

        /// <summary>
        /// Periodically cleans up stale connections that haven't been active for the specified timeframe.
        /// </summary>
        /// <param name="timeoutMinutes">Timeout in minutes after which a connection is considered stale.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task CleanupStaleConnectionsAsync(int timeoutMinutes = 5)
        {
            var cutoffTime = DateTime.UtcNow.AddMinutes(-timeoutMinutes);
            var staleConnections = new List<System.Net.WebSockets.WebSocket>();
            
            lock (_clients)
            {
                foreach (var kvp in _clientLastActivity.ToList())
                {
                    if (kvp.Value < cutoffTime || kvp.Key.State != WebSocketState.Open)
                    {
                        staleConnections.Add(kvp.Key);
                    }
                }
            }
            
            foreach (var staleConnection in staleConnections)
            {
                try
                {
                    LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Cleaning up stale connection (State: {staleConnection.State})");
                    if (staleConnection.State == WebSocketState.Open)
                    {
                        using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        await staleConnection.CloseAsync(WebSocketCloseStatus.NormalClosure, "Stale connection cleanup", closeCts.Token);
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper<WebSocketServer>.LogWarning($"[WebSocket] Stale connection already closed: {ex.Message}");
                }
                finally
                {
                    lock (_clients)
                    {
                        _clients.Remove(staleConnection);
                        _clientAgentHashes.Remove(staleConnection);
                        _clientLastActivity.Remove(staleConnection);
                        _clientSemaphores.Remove(staleConnection);
                        _clientMessageQueues.Remove(staleConnection);
                    }
                }
            }
            
            if (staleConnections.Count > 0)
            {
                LoggingHelper<WebSocketServer>.LogInformation($"[WebSocket] Cleaned up {staleConnections.Count} stale connections");
            }
        }
    }
}
