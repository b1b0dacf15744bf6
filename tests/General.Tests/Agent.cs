using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace General.Tests;

/// <summary>
/// What the agent's start gives the jobs: the portal stand-in (started once for this test process
/// and named by BRIBERIX_ApiBaseAddress before the project reads it), its configuration, and jobs
/// built as the start builds them. The portal lists three agents whose LastStart (Central time)
/// is 1 minute, 30 minutes and 5 hours ago. Every log line of the process is kept in Lines.
/// </summary>
public static class Agent
{
    public const string Online = "agent-online-0001", Offline = "agent-offline-0002", Gone = "agent-gone-0003";
    public static readonly IConfigurationRoot Configuration = new ConfigurationBuilder().Build();
    public static readonly ConcurrentQueue<string> Lines = new();
    private static readonly Process Portal;
    private static int _jobId;

    static Agent()
    {
        var port = Proc.FreePort();
        Environment.SetEnvironmentVariable("BRIBERIX_ApiBaseAddress", $"http://127.0.0.1:{port}");
        LoggingHelper.UseAsyncDispatch = false;
        LoggingHelper.AddBaseLogger(new Recorder());
        var central = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time"));
        JsonObject Row(string hash, int minutesAgo) => new() { ["Hash"] = hash, ["Name"] = hash, ["IpAddress"] = "127.0.0.1", ["LastStart"] = central.AddMinutes(-minutesAgo).ToString("s") };
        var seed = Path.Combine(Directory.CreateTempSubdirectory("general-portal").FullName, "seed.json");
        File.WriteAllText(seed, new JsonObject { ["Agents"] = new JsonArray(Row(Online, 1), Row(Offline, 30), Row(Gone, 300)) }.ToJsonString());
        Portal = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "PortalStandIn.dll"), "--urls", $"http://127.0.0.1:{port}", "--seed", seed]) { RedirectStandardOutput = true })!;
        Portal.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Portal.Kill(true);
        Proc.WaitForPort(port);
    }

    /// <summary>
    /// A job as the start makes it: (agentHash, configuration[, a file cache]), JobId, Name,
    /// Parameters, then OnParametersSet for sharding jobs.
    /// </summary>
    public static T Job<T>(string agentHash, Dictionary<string, string> parameters) where T : BaseJob => (T)Job(typeof(T), agentHash, parameters);

    public static BaseJob Job(Type type, string agentHash, Dictionary<string, string> parameters)
    {
        var withCache = type.GetConstructor([typeof(string), typeof(IConfigurationRoot), typeof(ICacheService)]);
        var job = (BaseJob)(withCache?.Invoke([agentHash, Configuration, new FileCacheService(Directory.CreateTempSubdirectory("general-cache").FullName)]) ?? Activator.CreateInstance(type, agentHash, Configuration)!);
        job.JobId = Interlocked.Increment(ref _jobId);
        job.Name = type.Name;
        job.Parameters = parameters;
        (job as BaseJobSharding)?.OnParametersSet();
        return job;
    }

    /// <summary>Another agent on the portal's hub: its results and direct messages are kept.</summary>
    public static async Task<AgentSignalRClient> Peer(string hash, ConcurrentQueue<string> received, bool answer = false)
    {
        var client = new AgentSignalRClient("", hash);
        client.OnResultReceived += (_, result) => received.Enqueue(result);
        client.OnDirectMessageReceived += (target, message) =>
        {
            received.Enqueue(message);
            if (answer) _ = client.SendResultToCallerAsync(JsonNode.Parse(message)!["Caller"]!.GetValue<string>(), "{\"status\":\"success\"}");
        };
        await client.StartConnectionAsync();
        return client;
    }

    public static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
    }

    private class Recorder : BaseLogger
    {
        public override void LogInformation(string message) => Lines.Enqueue(message);
        public override void LogWarning(string message) => Lines.Enqueue(message);
        public override void LogError(string message) => Lines.Enqueue(message);
    }
}
