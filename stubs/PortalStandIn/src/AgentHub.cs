// Stand-in for the BRIBERIX portal's SignalR hub "agentHub": agents register their hash on it and
// receive what other agents post to /Agent/send. It is not the product's hub.
using Microsoft.AspNetCore.SignalR;
using System.Text.Json.Nodes;

namespace PortalStandIn;

/// <summary>
/// The hub the agents connect to (/agentHub?apiKey=…). The only method the project's clients invoke
/// is RegisterAgent; a connection may register several hashes and a hash may have several connections.
/// </summary>
public class AgentHub(PortalState state) : Hub
{
    /// <summary>Adds this connection to the group of the agent hash (hashes compare without case).</summary>
    public async Task RegisterAgent(string agentHash)
    {
        var key = agentHash.ToLowerInvariant();
        lock (state.Lock)
        {
            if (!state.Connections.TryGetValue(Context.ConnectionId, out var hashes)) state.Connections[Context.ConnectionId] = hashes = new();
            if (!hashes.Add(key)) return;
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, key);
        Console.WriteLine($"HUB RegisterAgent {agentHash} ({Context.ConnectionId})");
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (state.Lock) state.Connections.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Relays one /Agent/send request {AgentHash, Level, Method, Message, Caller}: the hub invokes
    /// Method(AgentHash, Message) on the connections registered for AgentHash (on all connections
    /// when AgentHash is empty). A SendResultToCaller reply is invoked as
    /// SendResultToCaller(replying agent, Message): the requesters' filters compare that first
    /// argument with the agent they asked (AgentSignalRClient.SendCommandAsync, TalleZa). It goes to
    /// the connections of AgentHash, or to all connections when the reply is addressed to the replying
    /// agent itself (requests whose Caller is the target: BroadcastCommandAsync, SendDirectCommandAsync).
    /// </summary>
    public static async Task Relay(IHubContext<AgentHub> hub, PortalState state, JsonObject request)
    {
        var method = PortalState.Str(request, "Method") is { Length: > 0 } m ? m : "ReceiveMessage";
        var agentHash = PortalState.Str(request, "AgentHash");
        var caller = PortalState.Str(request, "Caller");
        var message = PortalState.Str(request, "Message");
        var first = agentHash;
        var toAll = string.IsNullOrEmpty(agentHash);
        lock (state.Lock)
        {
            state.Messages.Add(request);
            if (method == "ReceiveDirectMessage" && !toAll && caller != null) state.Pending.Add((caller, agentHash!, DateTime.UtcNow));
            if (method == "SendResultToCaller" && !toAll)
            {
                first = state.ReplyingAgent(agentHash!, caller);
                toAll = PortalState.Same(first, agentHash);
            }
        }
        Console.WriteLine($"SEND {method} to {(string.IsNullOrEmpty(agentHash) ? "ALL" : agentHash)} as ({first}) from {caller}: {message}");
        var clients = toAll ? hub.Clients.All : hub.Clients.Group(agentHash!.ToLowerInvariant());
        await clients.SendAsync(method, first, message);
    }
}
