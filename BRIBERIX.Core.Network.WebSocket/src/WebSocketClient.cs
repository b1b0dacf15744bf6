using System.Net.WebSockets;
using System.Text;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Network.WebSocket;

public class WebSocketClient
{
    private ClientWebSocket _clientWebSocket;
    private bool _isReconnecting = false;
    private bool _isShuttingDown = false;
    private readonly Uri _uri;
    private CancellationTokenSource _cts;
    
    // Configurable buffer size
    public int BufferSize { get; set; } = 512 * 1024; // Default 512KB
    
    public string Uri
    {
        get => _uri.ToString();
    }
    
    public bool IsShuttingDown
    {
        get => _isShuttingDown;
        set => _isShuttingDown = value;
    }
    
    public WebSocketState State
    {
        get => _clientWebSocket?.State ?? WebSocketState.None;
    }

    public event Action<string>? OnMessageReceived;

    public bool IsConnected => _clientWebSocket != null && _clientWebSocket.State == WebSocketState.Open;

    public WebSocketClient(string uri)
    {
        _uri = new Uri(uri);
        _clientWebSocket = new ClientWebSocket();
        _cts = new CancellationTokenSource();
    }

    public async Task ConnectAsync()
    {
        try
        {
            // Check if already connected
            LoggingHelper<WebSocketClient>.LogInformation($"WebSocketClient: Attempting to connect to {_uri}", true);
            if (_clientWebSocket.State == WebSocketState.Open)
            {
                LoggingHelper<WebSocketClient>.LogInformation("WebSocketClient: Already connected", true);
                return;
            }

            // Create new instance if ClientWebSocket is closed or aborted
            if (_clientWebSocket.State == WebSocketState.Closed || _clientWebSocket.State == WebSocketState.Aborted)
            {
                LoggingHelper<WebSocketClient>.LogInformation($"WebSocketClient: Recreating WebSocket from state {_clientWebSocket.State}", true);
                _clientWebSocket = new ClientWebSocket();
            }

            LoggingHelper<WebSocketClient>.LogInformation($"WebSocketClient: Connecting to {_uri}...", true);
            await _clientWebSocket.ConnectAsync(_uri, _cts.Token).ConfigureAwait(false);
            LoggingHelper<WebSocketClient>.LogInformation("Connected to WebSocket server.");
            _isReconnecting = false;
            _isShuttingDown = false;

            _ = Task.Run(() => ReceiveMessagesAsync(), _cts.Token);
            _ = Task.Run(() => SendKeepAliveAsync(), _cts.Token);
        }
        catch (Exception ex)
        {
            if (ex is TaskCanceledException || ex is OperationCanceledException)
            {
                LoggingHelper<WebSocketClient>.LogWarning($"WebSocket connection canceled: {ex.Message}", false);
                LoggingHelper<WebSocketClient>.LogWarning($"WebSocket connection canceled type: {ex.GetType().Name}", true);
            }
            else
            {
                LoggingHelper<WebSocketClient>.LogWarning($"WebSocket connection error: {ex.Message}", false);
                LoggingHelper<WebSocketClient>.LogWarning($"WebSocket connection error type: {ex.GetType().Name}", true);
            }
            
            if (ex.InnerException != null)
            {
                if (ex.InnerException is TaskCanceledException || ex.InnerException is OperationCanceledException)
                {
                    LoggingHelper<WebSocketClient>.LogWarning($"WebSocket inner exception (canceled): {ex.InnerException.Message}", true);
                }
                else
                {
                    LoggingHelper<WebSocketClient>.LogWarning($"WebSocket inner exception: {ex.InnerException.Message}", true);
                }
            }
            
            await AttemptReconnect();
        }
    }

    /// <summary>
    /// Connect with a CancellationToken to allow cancellation of the connect attempt.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (_clientWebSocket.State == WebSocketState.Open) return;
            if (_clientWebSocket.State == WebSocketState.Closed || _clientWebSocket.State == WebSocketState.Aborted)
                _clientWebSocket = new ClientWebSocket();

            await _clientWebSocket.ConnectAsync(_uri, cancellationToken).ConfigureAwait(false);
            LoggingHelper<WebSocketClient>.LogInformation("Connected to WebSocket server.");
            _isReconnecting = false;

            _ = Task.Run(() => ReceiveMessagesAsync(), _cts.Token);
            _ = Task.Run(() => SendKeepAliveAsync(), _cts.Token);
        }
        catch (OperationCanceledException)
        {
            LoggingHelper<WebSocketClient>.LogWarning("WebSocket connection attempt canceled.", true);
        }
        catch (Exception ex)
        {
            if (ex is TaskCanceledException)
            {
                LoggingHelper<WebSocketClient>.LogWarning($"WebSocket connection canceled: {ex.Message}", false);
            }
            else
            {
                LoggingHelper<WebSocketClient>.LogWarning($"WebSocket connection error: {ex.Message}", false);
            }
            
            await AttemptReconnect();
        }
    }

    public async Task DisconnectAsync()
    {
        _isShuttingDown = true;
        _cts.Cancel();
        
        if (_clientWebSocket != null && _clientWebSocket.State == WebSocketState.Open)
        {
            await _clientWebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client disconnecting", CancellationToken.None).ConfigureAwait(false);
            LoggingHelper<WebSocketClient>.LogInformation("Disconnected from WebSocket server.");
        }
    }

    private async Task ReceiveMessagesAsync()
    {
        var buffer = new byte[BufferSize];
        var messageBuffer = new List<byte>();
        int fragmentCount = 0;
        
        LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Starting message receive loop with buffer size: {BufferSize} bytes");
        
        while (IsConnected && !_isShuttingDown)
        {
            try
            {
                var result = await _clientWebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token).ConfigureAwait(false);
                
                LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Received WebSocket frame - Type: {result.MessageType}, Count: {result.Count}, EndOfMessage: {result.EndOfMessage}");
                
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    LoggingHelper<WebSocketClient>.LogInformation("[WebSocketClient] WebSocket connection closed by server.");
                    await HandleServerDisconnection();
                    break;
                }
                
                // Add the received bytes to our message buffer
                messageBuffer.AddRange(buffer.Take(result.Count));
                fragmentCount++;
                
                LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Fragment {fragmentCount}: Added {result.Count} bytes to buffer (Total buffer size: {messageBuffer.Count} bytes)");
                
                // If this is the end of the message, process it
                if (result.EndOfMessage)
                {
                    var message = Encoding.UTF8.GetString(messageBuffer.ToArray());
                    
                    LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Received complete message after {fragmentCount} fragments ({messageBuffer.Count} bytes total)");
                    
                    // Log a preview of the message (don't log the entire thing as it may be huge)
                    string messagePreview = message.Length > 200 ? message.Substring(0, 200) + "... [truncated]" : message;
                    LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Message preview: {messagePreview}");
                    
                    // Clear the buffer for the next message
                    messageBuffer.Clear();
                    fragmentCount = 0;
                    
                    // Validate message before processing
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Handling message of {message.Length} characters");
                    }
                    else
                    {
                        LoggingHelper<WebSocketClient>.LogWarning("[WebSocketClient] Received empty or whitespace-only message, skipping.");
                        continue;
                    }
                    
                    HandleMessage(message);
                }
                else
                {
                    // This is a fragment of a larger message, continue buffering
                    LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Received partial message fragment {fragmentCount} ({result.Count} bytes), waiting for more... (Buffer total: {messageBuffer.Count} bytes)");
                }
            }
            catch (WebSocketException wsEx)
            {
                LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] WebSocket connection lost: {wsEx.Message}", false);
                LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] WebSocket error code: {wsEx.WebSocketErrorCode}");
                LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Native error code: {wsEx.NativeErrorCode}");
                LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Current state: {_clientWebSocket?.State}");
                await HandleServerDisconnection();
                break;
            }
            catch (OperationCanceledException)
            {
                LoggingHelper<WebSocketClient>.LogWarning("[WebSocketClient] WebSocket receive operation was cancelled");
                break;
            }
            catch (Exception ex)
            {
                if (ex is TaskCanceledException)
                {
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] WebSocket receive canceled: {ex.Message}", false);
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Exception type: {ex.GetType().Name}");
                }
                else
                {
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] WebSocket receive error: {ex.Message}", false);
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Exception type: {ex.GetType().Name}");
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Current state: {_clientWebSocket?.State}");
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Buffer info - Size: {BufferSize}, Message buffer: {messageBuffer.Count} bytes");
                }
                await HandleServerDisconnection();
                break;
            }
        }
    }
    
    public async Task SendMessageAsync(string message)
    {
        if (IsConnected)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Sending message ({bytes.Length} bytes)");
                
                // Log a preview of what we're sending (don't log huge messages entirely)
                string messagePreview = message.Length > 200 ? message.Substring(0, 200) + "... [truncated]" : message;
                LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Message preview: {messagePreview}");
                
                await _clientWebSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
                
                LoggingHelper<WebSocketClient>.LogInformation($"[WebSocketClient] Message sent successfully ({bytes.Length} bytes)");
            }
            catch (WebSocketException wsEx)
            {
                LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] WebSocket send error: {wsEx.Message}", false);
                LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] WebSocket error code: {wsEx.WebSocketErrorCode}");
                LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Current state: {_clientWebSocket?.State}");
            }
            catch (Exception ex)
            {
                if (ex is TaskCanceledException || ex is OperationCanceledException)
                {
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Send canceled: {ex.Message}", false);
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Exception type: {ex.GetType().Name}");
                }
                else
                {
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Send error: {ex.Message}", false);
                    LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Exception type: {ex.GetType().Name}");
                }
            }
        }
        else
        {
            LoggingHelper<WebSocketClient>.LogWarning($"[WebSocketClient] Cannot send message - not connected (State: {_clientWebSocket?.State})");
        }
    }

    private async Task SendKeepAliveAsync()
    {
        while (IsConnected && !_isShuttingDown)
        {
            try
            {
                await _clientWebSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("ping")), WebSocketMessageType.Text, true, _cts.Token);
                LoggingHelper<WebSocketClient>.LogInformation("Sent WebSocket keep-alive ping.");
            }
            catch (WebSocketException wsEx)
            {
                LoggingHelper<WebSocketClient>.LogWarning($"WebSocket connection lost during keep-alive: {wsEx.Message}", false);
                await HandleServerDisconnection();
                break;
            }
            catch (Exception ex)
            {
                if (ex is TaskCanceledException || ex is OperationCanceledException)
                {
                    LoggingHelper<WebSocketClient>.LogWarning($"WebSocket keep-alive canceled: {ex.Message}", false);
                    break;
                }
                
                LoggingHelper<WebSocketClient>.LogWarning($"WebSocket keep-alive ping failed: {ex.Message}", false);
                await HandleServerDisconnection();
                break;
            }
            
            await Task.Delay(15000, _cts.Token);
        }
    }

    private async Task HandleServerDisconnection()
    {
        if (_isShuttingDown) return;
        _isShuttingDown = true;
        _cts.Cancel();
        // The cancelled source ends the old loops; the connection that follows gets a fresh one.
        _cts = new CancellationTokenSource();

        try
        {
            // A close the server began is answered too, so the socket ends Closed and the reconnect builds a new one.
            if (_clientWebSocket != null && (_clientWebSocket.State == WebSocketState.Open || _clientWebSocket.State == WebSocketState.CloseReceived))
            {
                await _clientWebSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Server disconnected", CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<WebSocketClient>.LogWarning($"Error during WebSocket cleanup: {ex.Message}", false);
        }

        // _isShuttingDown keeps the other loop out until the reconnect clears it.
        await AttemptReconnect();
    }
    
    private async Task AttemptReconnect()
    {
        if (_isReconnecting) return;
        _isReconnecting = true;

        LoggingHelper<WebSocketClient>.LogInformation("Attempting to reconnect to WebSocket server...");
        await Task.Delay(5000);
        // Cleared before the attempt, so a failed attempt schedules the next one.
        _isReconnecting = false;
        await ConnectAsync();
    }

    private void HandleMessage(string message)
    {
        OnMessageReceived?.Invoke(message);
    }
}
