using System.Net;
using System.Net.Sockets;
using System.Text;
using BRIBERIX.Core.Helper;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Network.WebSocket;

public class UdpDiscoveryHelper
{
    public static int DiscoveryPort = NetworkHelper.LOCAL_UDP_DISCOVERY_PORT;
    public static bool ShutDownRequest { get; set; } = false;

    public static event ShutdownRequestHandler? OnShutdownRequest;
    public delegate void ShutdownRequestHandler();
    
    
    public static async Task<string?> DiscoverServerAsync(int timeoutMs = 5000)
    {
        using UdpClient udpClient = new();
        udpClient.EnableBroadcast = true; // Allow broadcasting

        var requestMessage = Encoding.UTF8.GetBytes("WHO_IS_SERVER");

        // Send broadcast request
        await udpClient.SendAsync(requestMessage, requestMessage.Length, new IPEndPoint(IPAddress.Broadcast, DiscoveryPort));

        using var cts = new CancellationTokenSource(timeoutMs);

        try
        {
            // Try receiving first
            var receiveTask = udpClient.ReceiveAsync();
            var completedTask = await Task.WhenAny(receiveTask, Task.Delay(timeoutMs, cts.Token));

            if (completedTask == receiveTask)
            {
                // Successfully received a response
                var receivedResult = await receiveTask; // Ensure we get the result
                return Encoding.UTF8.GetString(receivedResult.Buffer);
            }

            // Timed out before receiving a response
            LoggingHelper<UdpDiscoveryHelper>.LogWarning("No WebSocket server found (timeout).", false);
            return null;
        }
        catch (SocketException ex)
        {
            LoggingHelper<UdpDiscoveryHelper>.LogError($"UDP discovery error: {ex.Message}", false);
            return null;
        }
    }
    
    
    public static async Task StartServerResponderAsync(string serverIp)
    {
        using UdpClient udpListener = new(DiscoveryPort);

        try
        {
            while (!ShutDownRequest)
            {
                var receiveTask = udpListener.ReceiveAsync(); // Start receiving
                UdpReceiveResult receivedResult;
                try
                {
                    receivedResult = await receiveTask; // Ensure we get the result
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset ||
                                                 ex.SocketErrorCode == SocketError.ConnectionAborted ||
                                                 ex.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    // Client left, keep listening
                    LoggingHelper<UdpDiscoveryHelper>.LogWarning($"Client connection dropped during discovery: {ex.Message}", false);
                    continue;
                }
                var request = Encoding.UTF8.GetString(receivedResult.Buffer);

                if (request == "WHO_IS_SERVER")
                {
                    var responseMessage = Encoding.UTF8.GetBytes(serverIp);
                    await udpListener.SendAsync(responseMessage, responseMessage.Length, receivedResult.RemoteEndPoint);
                }
                else if (IPAddress.TryParse(request, out var otherServerIp) && otherServerIp.ToString() != serverIp)
                {
                    // Found another server on the network
                    LoggingHelper<UdpDiscoveryHelper>.LogInformation($"Detected another server on the network: {otherServerIp}. Initiating shutdown...", false);
                    ShutDownRequest = true;
                    OnShutdownRequest?.Invoke();
                    break;
                }
            }
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset || 
                                         ex.SocketErrorCode == SocketError.ConnectionAborted ||
                                         ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            // Client left, ignore this gracefully
            LoggingHelper<UdpDiscoveryHelper>.LogWarning($"Client connection dropped during discovery: {ex.Message}", false);
        }
        catch (Exception ex)
        {
            LoggingHelper<UdpDiscoveryHelper>.LogError($"Unexpected error in discovery process: {ex.Message}", false);
        }
    }
}
