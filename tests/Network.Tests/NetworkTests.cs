using System.Collections.Concurrent;
using System.Diagnostics;
using BRIBERIX.Core.Agent.GlobalRegistry;
using BRIBERIX.Core.Agent.Hive.Local;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Device.Subscription.Examples;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Models.GlobalRegistry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// An agent played by a hub client: it answers every direct message as the runtime's commands do
/// (SendResultToCaller to the message's Caller) with {status, from, Hash, data = the request}.
/// </summary>
public sealed class Answerer : IAsyncDisposable
{
    public readonly AgentSignalRClient Client;
    public readonly ConcurrentQueue<Dictionary<string, string>> Received = new();

    private Answerer(string hash)
    {
        Client = new AgentSignalRClient(Site.Key, hash);
        Client.OnDirectMessageReceived += (from, message) => _ = Task.Run(async () =>
        {
            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(message)!;
            Received.Enqueue(request);
            await Client.SendResultToCallerAsync(request["Caller"], JsonConvert.SerializeObject(new { status = "success", from = hash, Hash = hash, data = request }));
        });
    }

    public static async Task<Answerer> StartAsync(string hash)
    {
        var answerer = new Answerer(hash);
        await answerer.Client.StartConnectionAsync();
        return answerer;
    }

    public ValueTask DisposeAsync() => Client.DisposeAsync();
}

/// <summary>
/// The portal stand-in on a free loopback port with three agents: a queen and a worker, each the
/// agent program (JobManager) with its own cache folder, the queen's cache naming it queen; and a
/// device played by an <see cref="Answerer"/>.
/// </summary>
public sealed class Site : IAsyncLifetime
{
    public const string Key = "local-test-key", CustomerKey = "local-customer-key";
    public static readonly string Address = $"http://127.0.0.1:{Proc.FreePort()}";
    public static readonly string Id = Environment.ProcessId.ToString();
    public readonly string Queen = $"queen-q-{Id}", Worker = $"worker-w-{Id}", Device = $"device-d-{Id}";
    public readonly string Folder = Directory.CreateTempSubdirectory("network-tests").FullName;
    public FileCacheService QueenCache = null!;
    public Proc Portal = null!, QueenAgent = null!, WorkerAgent = null!;
    public Answerer DeviceAgent = null!;

    /// <summary>
    /// ApiHelper reads the portal's settings once per process, so they are set before the first
    /// test of the class that uses the portal.
    /// </summary>
    static Site()
    {
        Environment.SetEnvironmentVariable("BRIBERIX_ApiBaseAddress", Address);
        Environment.SetEnvironmentVariable("BRIBERIX_LoggingServerAddress", Address);
        Environment.SetEnvironmentVariable("BRIBERIX_AdminApiKey", Key);
    }

    public async Task InitializeAsync()
    {
        var seed = Path.Combine(Folder, "seed.json");
        File.WriteAllText(seed, JsonConvert.SerializeObject(new
        {
            ApiKeys = new[] { Key, CustomerKey },
            Agents = new[] { new { Id = 1, Hash = Queen, Name = "Queen" }, new { Id = 2, Hash = Worker, Name = "Worker" }, new { Id = 3, Hash = Device, Name = "Device" } }
        }));
        QueenCache = new FileCacheService(Path.Combine(Folder, Queen));
        QueenCache.Set("queen_bee_data", new Dictionary<string, object> { ["current_queen"] = Queen, ["am_i_queen"] = true, ["hive_size"] = 2 }, TimeSpan.FromHours(1));
        foreach (var hash in new[] { Worker, Device }) QueenCache.Set($"agent_info_{hash}", new { hive_id = "hive-1" }, TimeSpan.FromHours(1));
        Portal = new Proc(null, "PortalStandIn.dll", new(), "--urls", Address, "--seed", seed);
        Assert.True(Portal.WaitFor("listening on"));
        QueenAgent = Agent(Queen);
        WorkerAgent = Agent(Worker);
        DeviceAgent = await Answerer.StartAsync(Device);
        Assert.True(QueenAgent.WaitFor("connected to") && WorkerAgent.WaitFor("connected to"), QueenAgent.Output + WorkerAgent.Output);
        HttpHelper.API_KEY = Key;
    }

    private Proc Agent(string hash) => new(null, "BRIBERIX.Core.Agent.Jobs.dll", new()
    {
        ["BRIBERIX_AgentHash"] = hash,
        ["BRIBERIX_CacheSettings__Directory"] = Path.Combine(Folder, hash)
    });

    public async Task DisposeAsync()
    {
        await DeviceAgent.DisposeAsync();
        QueenAgent.Dispose();
        WorkerAgent.Dispose();
        Portal.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public class NetworkTests(Site site) : IClassFixture<Site>
{
    private static string Hash(string name) => $"{name}-{Site.Id}";

    private static Dictionary<string, string> Echo(string caller, string value) => new() { ["Caller"] = caller, ["DirectCommandType"] = "Echo", ["Value"] = value };

    /// <summary>Posts a message to /Agent/send as BaseJob does; the hub relays it as Method(agent, message).</summary>
    private static Task Send(string agent, string method, string message) =>
        HttpHelper.Send(new SendAgentMessageRequest { AgentHash = agent, Caller = "test", Level = 1, Method = method, Message = message });

    private static bool Eventually(Func<bool> condition) => SpinWait.SpinUntil(condition, 15000);

    [Fact]
    public async Task AgentSignalRClient_DeliversMessages_AndReturnsTheAskedAgentsReplies()
    {
        var (a, b) = (Hash("client-a"), Hash("client-b"));
        await using var sender = new AgentSignalRClient(Site.Key, a);
        await using var receiver = await Answerer.StartAsync(b);
        var messages = new ConcurrentQueue<string>();
        receiver.Client.OnMessageReceived += (agent, message) => messages.Enqueue($"{agent}:{message}");

        await sender.SendMessageAsync(b, "hello");
        Assert.True(Eventually(() => messages.Contains($"{b}:hello")));

        Assert.Equal(b, (await sender.SendCommandAsync(b, Echo(a, "1"), 10000)).Single()["from"]);
        // A direct command names its target as Caller.
        var direct = (await sender.SendDirectCommandAsync(b, "Echo", new() { ["Value"] = "2" }, 10000)).Single();
        Assert.Equal("2", ((JObject)direct["data"])["Value"]);
        // The broadcast keeps the answers it gets and gives up on an agent that is not connected.
        var all = await sender.BroadcastCommandAsync(Echo(a, "3"), [b, Hash("nobody")], 6000);
        Assert.Equal(b, Assert.Single(all)["source_agent_hash"]);
    }

    [Fact]
    public async Task SendCommand_TakesOnlyTheAskedAgentsReplyToItsOwnCommand_AndTimesOutWithoutOne()
    {
        var (a, b, c, d) = (Hash("filter-a"), Hash("filter-b"), Hash("filter-c"), Hash("filter-d"));
        await using var sender = new AgentSignalRClient(Site.Key, a);
        await using var answerB = await Answerer.StartAsync(b);
        await using var answerC = await Answerer.StartAsync(c);
        await using var silent = new AgentSignalRClient(Site.Key, d);
        await silent.StartConnectionAsync();

        // Both first sends start the sender's connection; neither goes out before it is registered.
        var replies = await Task.WhenAll(new[] { b, c }.Select(h => sender.SendCommandAsync(h, Echo(a, h), 10000)));
        Assert.Equal(new object[] { b, c }, replies.Select(r => r.Single()["from"]));
        // Two commands to one agent at once each get the reply to their own.
        var both = await Task.WhenAll(new[] { "1", "2" }.Select(v => sender.SendCommandAsync(b, Echo(a, v), 10000)));
        Assert.Equal(["1", "2"], both.Select(r => ((JObject)r.Single()["data"])["Value"]!.ToString()));
        await Assert.ThrowsAsync<TimeoutException>(() => sender.SendCommandAsync(d, Echo(a, "x"), 2000));
    }

    [Fact]
    public async Task Subscribe_RaisesOnlyTheSubscribedMethodOfItsAgent()
    {
        using var subscription = new Subscribe(Site.Key, site.Worker, "OnJobStart");
        var got = new ConcurrentQueue<string>();
        subscription.MessageReceived += (agent, message) => got.Enqueue($"{agent}:{message}");
        await subscription.StartAsync();
        Assert.Equal("Worker", subscription.DeviceName);

        await Send(site.Worker, "ReceiveMessage", "another method");
        await Send(site.Worker, "OnJobStart", "Job is starting.");
        Assert.True(Eventually(() => !got.IsEmpty));
        await Task.Delay(500);
        Assert.Equal([$"{site.Worker}:Job is starting."], got);
        await subscription.StopAsync();
    }

    [Fact]
    public async Task CentralizedSubscription_HandsMessagesAndJobEventsToTheCallbacksOfTheirAgent()
    {
        var x = Hash("central-x");
        var got = new ConcurrentQueue<string>();
        var id = await CentralizedSubscription.SubscribeAsync(x, (_, m) => got.Enqueue("agent " + m),
            new CallbackOptions { ComponentName = "test", MessageFilter = (_, m) => m != "filtered", OnJobStart = (_, m) => got.Enqueue("start " + m) });
        await CentralizedSubscription.SubscribeAsync("*ALL_AGENTS*", (_, m) => got.Enqueue("all " + m));
        Assert.True(site.Portal.WaitFor($"HUB RegisterAgent {x}"));

        await Send(x, "ReceiveMessage", "kept");
        await Send(x, "ReceiveMessage", "filtered");
        await Send(x, "OnJobStart", "begun");
        Assert.True(Eventually(() => got.Count >= 4));
        await Task.Delay(500);
        Assert.Equal(["agent kept", "all filtered", "all kept", "start begun"], got.Order());
        Assert.True(CentralizedSubscription.Unsubscribe(id));
        Assert.False(CentralizedSubscription.Unsubscribe(id));
        await CentralizedSubscription.DisposeAsync();
    }

    [Fact]
    public async Task AgentCommunicationHelper_SendsDataNotificationsAndRequests_OverSignalR()
    {
        var sender = Hash("sender-s");
        Assert.True(await AgentCommunicationHelper.SendDataToAgentAsync(sender, site.Worker, "example_data", new { weight = 42 }, 20000));
        Assert.True(await AgentCommunicationHelper.NotifyAgentAsync(sender, site.Worker, "Alert", "check scale", 20000));
        Assert.True(site.WorkerAgent.WaitFor($"Direct message NotifyAgent from {sender}"));

        var data = await AgentCommunicationHelper.RequestDataFromAgentAsync<Dictionary<string, string>>(sender, site.Device, "GpuUsage", 10000);
        Assert.Equal("GpuUsage", data["DataType"]);
        // With no WebSocket or UDP given to Initialize, a target that does not answer is a failure.
        Assert.False(await AgentCommunicationHelper.SendDataToAgentAsync(sender, Hash("absent"), "example_data", 1, 2000));
    }

    [Fact]
    public async Task TalleZaHubSubscription_AsksTheDevice_AndItsExampleReadsEveryDevice()
    {
        var hub = new TalleZaEnterpriseHubSubscription(Site.CustomerKey, Hash("customer"));
        await hub.StartConnectionAsync();
        Assert.Equal("GetDeviceInfo", ((JObject)(await hub.GetDeviceInfoAsync(site.Device))["data"])["Command"]);
        // Two commands to the device at once each get the reply to their own.
        var both = await Task.WhenAll(new[] { "GetDeviceInfo", "GetCurrentScaleReading" }.Select(c => hub.SendDeviceCommandAsync(site.Device, new() { ["Caller"] = Hash("customer"), ["Command"] = c })));
        Assert.Equal(["GetDeviceInfo", "GetCurrentScaleReading"], both.Select(r => ((JObject)r["data"])["Command"]!.ToString()));
        // The customer's key goes with its own request only: the process-wide key other senders use
        // is still the agent's after a command (here to a device that never answers).
        await Assert.ThrowsAsync<TimeoutException>(() => hub.SendDeviceCommandAsync(Hash("absent"), new() { ["Caller"] = Hash("customer"), ["Command"] = "GetDeviceInfo" }, 1000));
        Assert.Equal(Site.Key, HttpHelper.API_KEY);
        Assert.True(await hub.SubscribeToDeviceAsync(site.Device, _ => { }));
        Assert.Equal([site.Device], hub.SubscribedDevices);
        Assert.True(await hub.UnsubscribeFromDeviceAsync(site.Device));
        Assert.Empty(hub.SubscribedDevices);
        await hub.DisposeAsync();

        while (site.DeviceAgent.Received.TryDequeue(out _)) { }
        await new TalleZaEnterpriseHubExample(Site.Key, Hash("example")).DeviceInformationExampleAsync();
        Assert.Equal(["GetDeviceInfo", "GetDeviceInfo", "GetCurrentScaleReading"], site.DeviceAgent.Received.Select(r => r["Command"]));
    }

    [Fact]
    public async Task LocalHiveClient_FindsTheQueenAmongThePortalsAgents_AndReadsItsHiveCache()
    {
        using var local = new LocalHiveClient(new MemoryCacheService(), Hash("hive-reader"));
        var watch = Stopwatch.StartNew();
        Assert.Equal([site.Queen], await local.DiscoverQueenAgentsAsync());
        // Every agent's answer was taken: none was waited out (40 s each for three agents).
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), $"{watch.Elapsed}");

        var cache = await local.GetLocalHiveCacheAsync(site.Queen);
        Assert.True(cache!.HasQueenData);
        Assert.Equal(site.Queen, (string?)((JObject)cache.QueenBeeData!)["current_queen"]);
        Assert.Equal(2L, cache.Statistics["agent_info_count"]);
        var hive = Assert.Single(await local.GetAllLocalHivesAsync());
        Assert.Equal(site.Queen, hive.QueenHash);
    }

    [Fact]
    public async Task GlobalRegistryClient_RegistersSendsHeartbeats_AndHoldsTheRegionalScanLock()
    {
        var (a, b) = (Hash("registry-a"), Hash("registry-b"));
        using var registry = new GlobalRegistryClient(new GlobalRegistryClientConfig { RegistryUrl = Site.Address, HeartbeatInterval = TimeSpan.FromSeconds(1) });
        Assert.True((await registry.RegisterAgentAsync(new AgentRegistrationRequest { AgentInfo = new GlobalAgentInfo { DeviceHash = a } })).Success);
        Assert.True(registry.IsConnected);
        Assert.True(site.Portal.WaitFor($"REGISTRY heartbeat {a}"));
        Assert.False(await registry.SendHeartbeatAsync(b));

        Assert.True(await registry.ClaimRegionalScanLockAsync(a, 5));
        Assert.False(await registry.ClaimRegionalScanLockAsync(b, 5));
        Assert.Equal(a, (await registry.GetRegionalScanLockStatusAsync())!.LockedByDeviceHash);
        Assert.False(await registry.ReleaseRegionalScanLockAsync(b));
        Assert.True(await registry.ReleaseRegionalScanLockAsync(a));
        Assert.False((await registry.GetRegionalScanLockStatusAsync())!.IsLocked);
    }
}
