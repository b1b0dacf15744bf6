using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using BRIBERIX.Core.Agent.Jobs.GENERAL;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.Events;

namespace General.Tests;

public class DataJobTests
{
    private static string Hash(string role) => $"{role}-{Guid.NewGuid():N}";

    [Theory]
    [InlineData(typeof(AgentDataSenderExampleJob), "sample_value")]
    [InlineData(typeof(AgentDataSenderShardingExampleJob), "shard_data")]
    [InlineData(typeof(AgentDataSenderSwarmExampleJob), "swarm_results")]
    public async Task Sender_SendsItsDataToTheTargetAgent(Type jobType, string key)
    {
        var target = Hash("target");
        var received = new ConcurrentQueue<string>();
        await using var peer = await Agent.Peer(target, received, answer: true);
        var job = Agent.Job(jobType, Hash("sender"), new() { ["target_agent_hash"] = target, ["data_type"] = "readings" });
        await job.Tick();
        var command = JsonNode.Parse(Assert.Single(received))!;
        Assert.Equal("SendDataToAgent", (string?)command["DirectCommandType"]);
        Assert.Equal("readings", (string?)command["DataType"]);
        Assert.NotNull(JsonNode.Parse((string)command["DataPayload"]!)![key]);
    }

    /// <summary>
    /// The start's dispatch raises what another agent sent (SendDataToAgent → DataReceived); a
    /// request for the same data type then answers with the count received.
    /// </summary>
    [Theory]
    [InlineData(typeof(AgentDataReceiverExampleJob))]
    [InlineData(typeof(AgentDataReceiverShardingExampleJob))]
    [InlineData(typeof(AgentDataReceiverSwarmExampleJob))]
    [InlineData(typeof(AgentDataReceiverFragmentExampleJob))]
    public async Task Receiver_CountsTheDataItIsSent(Type jobType)
    {
        var dataType = Hash("type");
        var job = Agent.Job(jobType, Hash("receiver"), new() { ["data_types"] = dataType });
        var tick = job.Tick();
        Assert.Equal(1, await Received(dataType));
        job.ShouldStop = true;
        job.CancellationTokenSource.Cancel();
        await tick;
    }

    /// <summary>
    /// Raises one DataReceived once the job listens, then the count a DataRequested answers with;
    /// -1 when nothing answers.
    /// </summary>
    private static async Task<int> Received(string dataType)
    {
        var manager = AgentCommunicationEventManager.Instance;
        AgentDataRequestedEventArgs Ask() => manager.RaiseDataRequested(new AgentDataRequestedEventArgs { RequesterAgentHash = "requester-0001", DataType = dataType });
        await Agent.Until(() => Ask().Handled, 5);
        manager.RaiseDataReceived(new AgentDataReceivedEventArgs { SenderAgentHash = "sender-00001", DataType = dataType, Data = new() { ["sample_value"] = 7 } });
        var answer = Ask();
        return answer.Handled ? Convert.ToInt32(((Dictionary<string, object>)answer.ResponseData!)["messages_received"]) : -1;
    }
}

public class TenantAndSubscriptionJobTests
{
    /// <summary>Tenant settings as the start hands them: JSON values as JsonElement, other text as string.</summary>
    private static object Json(string value) => System.Text.Json.JsonDocument.Parse(value).RootElement.Clone();

    [Fact]
    public async Task TenantConfigurationExampleJob_CallsTheTenantsEndpoint()
    {
        var job = Agent.Job<TenantConfigurationExampleJob>("agent-tenant-0001", new());
        job.TenantConfiguration = new() { ["api_endpoint"] = "http://127.0.0.1:9/tenant-17", ["timeout_seconds"] = Json("45"), ["enable_detailed_logging"] = Json("true") };
        await job.Tick();
        Assert.Contains("Making API call to http://127.0.0.1:9/tenant-17 with 45s timeout", Agent.Lines);
    }

    [Fact]
    public async Task TenantConfigurationTestJob_ReadsTypedSettings()
    {
        var job = Agent.Job<TenantConfigurationTestJob>("agent-tenant-0002", new());
        job.TenantConfiguration = new() { ["test_string"] = "tenant-18", ["test_int"] = Json("7"), ["test_bool"] = Json("false") };
        await job.Tick();
        Assert.Contains("Test string config: tenant-18", Agent.Lines);
        Assert.Contains("Test int config: 7", Agent.Lines);
        Assert.Contains("Test bool config: False", Agent.Lines);
    }

    /// <summary>Two ticks (each monitors for 30 s); a message sent during the second is logged once.</summary>
    [Fact]
    public async Task SubscribeToMethodJob_LogsEachMessageToTheAgentOnce()
    {
        var target = $"watched-{Guid.NewGuid():N}";
        var job = Agent.Job<SubscribeToMethodJob>($"subscriber-{Guid.NewGuid():N}", new() { ["method"] = "ReceiveMessage", ["targetAgentHash"] = target, ["apiKey"] = "portal-key" });
        await using var sender = await Agent.Peer($"sender-{Guid.NewGuid():N}", new());
        async Task<int> TickAndSend(string message)
        {
            const string monitoring = "Starting message monitoring - subscription is active and listening for messages";
            var before = Agent.Lines.Count(l => l == monitoring);
            var tick = job.Tick();
            await Agent.Until(() => Agent.Lines.Count(l => l == monitoring) > before);
            await sender.SendMessageAsync(target, message);
            await tick;
            return Agent.Lines.Count(l => l == $"SignalR Message Received - Agent: {target}, Message: {message}");
        }
        Assert.Equal(1, await TickAndSend("weight 1200"));
        Assert.Equal(1, await TickAndSend("weight 1300"));
        job.Dispose();
    }
}
