using System.Text.Json;
using BRIBERIX.Core.Agent.Link;
using BRIBERIX.Core.Network.WebSocket;

/// <summary>
/// One side of a messaging test, started by the tests inside a network namespace:
/// ws-server IP PORT | ws-client PORT | nd AGENT STATUS. Prints what it receives.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        switch (args[0])
        {
            case "ws-server":
                var server = new WebSocketServer(int.Parse(args[2]));
                var responder = UdpDiscoveryHelper.StartServerResponderAsync(args[1]);
                var running = server.StartAsync();
                Console.WriteLine("READY");
                await Task.WhenAny(responder, running);
                return 0;

            case "ws-client":
                var ip = await UdpDiscoveryHelper.DiscoverServerAsync();
                Console.WriteLine($"DISCOVERED {ip}");
                var clients = new[] { "a", "b", "c" }.ToDictionary(n => n, n => new WebSocketClient($"ws://{ip}:{args[1]}/ws/"));
                var got = new System.Collections.Concurrent.ConcurrentBag<string>();
                foreach (var (name, client) in clients)
                {
                    client.OnMessageReceived += m => { got.Add(name + ":" + m); Console.WriteLine($"{name} GOT {m}"); };
                    await client.ConnectAsync();
                }
                string Json(string action, string from, string message) => JsonSerializer.Serialize(
                    new GenericWebSocketMessageModel { Action = action, AgentHashFrom = from, Message = message });
                await clients["b"].SendMessageAsync(Json("HELLO", "agent-b", "hello from b"));
                SpinWait.SpinUntil(() => got.Any(m => m.StartsWith("a:") && m.Contains("hello from b")), 10000);
                await clients["a"].SendMessageAsync(Json("FRAGMENT_MESSAGE", "agent-a",
                    JsonSerializer.Serialize(new FragmentMessageModel { TargetAgentHash = "agent-b" })));
                SpinWait.SpinUntil(() => got.Any(m => m.StartsWith("b:") && m.Contains("FRAGMENT_MESSAGE")), 10000);
                await Task.Delay(1000);
                return 0;

            case "nd":
                using (var discovery = new NetworkDiscovery(args[1]))
                {
                    var received = false;
                    discovery.OnStatusUpdateReceived += m => { received = true; Console.WriteLine($"STATUS {m.AgentId} {m.Payload}"); };
                    discovery.StartListening();
                    // Keeps sending a while after hearing the peer, so the peer hears this side too.
                    for (int i = 0, after = 0; i < 60 && after < 6; i++, after += received ? 1 : 0)
                    {
                        discovery.SendStatusUpdate(args[2]);
                        await Task.Delay(300);
                    }
                }
                return 0;
        }
        return 2;
    }
}
