using System.Text.Json;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Network.Udp;
using BRIBERIX.Core.Network.WebSocket;

/// <summary>
/// One side of a test, started by the tests inside a network namespace: udp PORT SENDER TARGET |
/// ws PORT SERVER_AWAY_MS. Prints what it sends and receives.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        switch (args[0])
        {
            case "udp":
                using (var udp = new BRIBERIXUdpClient(int.Parse(args[1])))
                {
                    // The client hears its own broadcasts, so it stands for the agents of the LAN.
                    var heard = false;
                    udp.OnMessageReceived += m => { Console.WriteLine($"UDP {m}"); heard |= m.Contains("NotifyAgent"); };
                    udp.StartListening();
                    AgentCommunicationHelper.Initialize(udp);
                    Console.WriteLine($"NOTIFIED {await AgentCommunicationHelper.NotifyAgentAsync(args[2], args[3], "Alert", "disk full", 3000)}");
                    SpinWait.SpinUntil(() => heard, 5000);
                }
                return 0;

            case "ws":
                var uri = $"ws://127.0.0.1:{args[1]}/ws/";
                var server = new WebSocketServer(int.Parse(args[1]));
                _ = server.StartAsync();
                var client = new WebSocketClient(uri);
                var got = false;
                client.OnMessageReceived += m => { Console.WriteLine($"GOT {m}"); got |= m.Contains("after restart"); };
                await client.ConnectAsync();
                Console.WriteLine($"CONNECTED {client.IsConnected}");
                await server.StopAsync();
                await Task.Delay(int.Parse(args[2]));
                server = new WebSocketServer(int.Parse(args[1]));
                _ = server.StartAsync();
                SpinWait.SpinUntil(() => client.IsConnected, 30000);
                // The server now closes the connection cleanly, as its stale-connection cleanup does.
                await server.CleanupStaleConnectionsAsync(0);
                SpinWait.SpinUntil(() => !client.IsConnected, 5000);
                Console.WriteLine($"RECONNECTED {SpinWait.SpinUntil(() => client.IsConnected, 30000)}");
                var other = new WebSocketClient(uri);
                await other.ConnectAsync();
                await other.SendMessageAsync(JsonSerializer.Serialize(new GenericWebSocketMessageModel { Action = "HELLO", AgentHashFrom = "other", Message = "after restart" }));
                SpinWait.SpinUntil(() => got, 20000);
                return 0;
        }
        return 2;
    }
}
