using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.Commands;
using BRIBERIX.Core.Agent.Runtime.Events;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Hash;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BRIBERIX.Core.Agent.Jobs;

/// <summary>
/// The agent's start: connects to the portal hub under the agent's hash, answers the direct
/// messages other agents send it, and ticks the jobs the portal assigns to this agent (or one job
/// named on the command line) until Ctrl+C or SIGTERM, then disposes them.
/// Usage: BRIBERIX.Core.Agent.Jobs [--job InterfaceFullName [key=value ...] [--ticks N]]
/// </summary>
public class JobManager
{
    /// <summary>
    /// Read by BaseJob through reflection to report faster while the agent updates itself. This
    /// start has no updater, so it stays false.
    /// </summary>
    private static bool WE_ARE_UPDATING = false;

    /// <summary>
    /// Pause between two ticks of one job; jobs keep their own intervals and guard overlap.
    /// </summary>
    private static readonly TimeSpan TickDelay = TimeSpan.FromSeconds(1);

    private readonly string _agentHash;
    private readonly IConfigurationRoot _configuration;
    private readonly ICacheService _cacheService;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// The agent's one SSH tunnel, started and stopped by the StartSshTunnel / StopSshTunnel direct messages.
    /// </summary>
    private readonly SshRunner _sshRunner = new();

    /// <summary>
    /// The agent hash is the setting "AgentHash" when given, else the machine's hash.
    /// </summary>
    public JobManager(IConfigurationRoot configuration)
    {
        _configuration = configuration;
        _agentHash = configuration["AgentHash"] is { Length: > 0 } hash ? hash : HashHelper.GenerateUniqueAgentHash();
        _cacheService = new FileCacheService(configuration);
    }

    /// <summary>
    /// Settings come from appsettings.json beside the program and from environment variables
    /// prefixed "BRIBERIX_" (e.g. BRIBERIX_AgentHash), as ApiHelper reads them.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddEnvironmentVariables("BRIBERIX_")
            .Build();
        var manager = new JobManager(configuration);
        void Stop(PosixSignalContext context) { context.Cancel = true; manager.Stop(); }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        return await manager.RunAsync(args);
    }

    /// <summary>
    /// Ends RunAsync: the jobs are disposed and the hub connection closed.
    /// </summary>
    public void Stop() => _stop.Cancel();

    /// <summary>
    /// Connects, starts the jobs and waits until stopped (or, with --ticks N, until the job named
    /// by --job has run N ticks). Returns 1 when the job named on the command line can't be made.
    /// </summary>
    public async Task<int> RunAsync(string[] args)
    {
        var apiKey = _configuration["ApiKey"] is { Length: > 0 } key ? key : ApiHelper.ADMIN_API_KEY;
        HttpHelper.API_KEY = apiKey;
        await using var signalRClient = new AgentSignalRClient(apiKey, _agentHash);
        signalRClient.OnDirectMessageReceived += (from, message) => _ = Task.Run(() => DispatchAsync(message));
        await signalRClient.StartConnectionAsync();
        LoggingHelper<JobManager>.LogInformation($"Agent {_agentHash} connected to {ApiHelper.BaseAddress}/agentHub", true);

        var tenantConfiguration = await GetTenantConfigurationAsync();
        var jobs = new List<IAgentJob>();
        var ticks = 0;
        var jobArg = Array.IndexOf(args, "--job");
        if (jobArg >= 0)
        {
            var ticksArg = Array.IndexOf(args, "--ticks");
            ticks = ticksArg >= 0 ? int.Parse(args[ticksArg + 1]) : 0;
            var parameters = args.Skip(jobArg + 2).Where(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            try
            {
                jobs.Add(CreateJob(new JobModel { Name = args[jobArg + 1].Split('.').Last(), InterfaceFullName = args[jobArg + 1], Parameters = parameters }, tenantConfiguration));
            }
            catch (Exception ex)
            {
                LoggingHelper<JobManager>.LogError($"Can't create job {args.ElementAtOrDefault(jobArg + 1)}: {ex.Message}", true);
                return 1;
            }
        }
        else
        {
            foreach (var model in await HttpHelper.GetJobsByAgent(_agentHash))
            {
                try { jobs.Add(CreateJob(model, tenantConfiguration)); }
                catch (Exception ex) { LoggingHelper<JobManager>.LogError($"Can't create job {model.Id} {model.InterfaceFullName}: {ex.Message}", true); }
            }
        }

        var loops = jobs.Select(job => Task.Run(() => TickUntilStoppedAsync(job, ticks))).ToList();
        if (ticks > 0)
            _ = Task.WhenAll(loops).ContinueWith(_ => Stop());
        try { await Task.Delay(Timeout.Infinite, _stop.Token); } catch (OperationCanceledException) { }

        LoggingHelper<JobManager>.LogInformation($"Agent {_agentHash} stopping {jobs.Count} job(s)", true);
        foreach (var job in jobs)
            job.Dispose();
        await Task.WhenAny(Task.WhenAll(loops), Task.Delay(TimeSpan.FromSeconds(10)));
        return 0;
    }

    /// <summary>
    /// Makes the job type named by InterfaceFullName from the job assemblies beside the program,
    /// with the agent's cache when its constructor takes one, and hands it the portal's settings.
    /// </summary>
    private IAgentJob CreateJob(JobModel model, Dictionary<string, object> tenantConfiguration)
    {
        var type = Directory.GetFiles(AppContext.BaseDirectory, "BRIBERIX.Core.Agent.*.dll").Select(Assembly.LoadFrom)
            .Select(assembly => assembly.GetType(model.InterfaceFullName)).FirstOrDefault(t => t != null)
            ?? throw new TypeLoadException($"No job type {model.InterfaceFullName} in the job assemblies");
        var withCache = type.GetConstructor([typeof(string), typeof(IConfigurationRoot), typeof(ICacheService)]);
        var job = (IAgentJob)(withCache?.Invoke([_agentHash, _configuration, _cacheService]) ?? Activator.CreateInstance(type, _agentHash, _configuration)!);
        job.JobId = model.Id;
        job.Name = model.Name;
        job.Parameters = model.Parameters ?? new Dictionary<string, string>();
        job.TenantConfiguration = new Dictionary<string, object>(tenantConfiguration);
        if (job is BaseJobSharding sharding)
            sharding.OnParametersSet();
        LoggingHelper<JobManager>.LogInformation($"Job {model.Id} [[{model.Name}]] {model.InterfaceFullName} created", true);
        return job;
    }

    /// <summary>
    /// The active tenant configuration entries of this agent's company and site, each value a
    /// JsonElement (or the text itself when it is not JSON); empty when the portal has none.
    /// </summary>
    private async Task<Dictionary<string, object>> GetTenantConfigurationAsync()
    {
        var tenantConfiguration = new Dictionary<string, object>();
        try
        {
            var agent = await HttpHelper.GetAgent(_agentHash);
            if (agent?.CompanyId is not int companyId || agent.SiteId is not int siteId)
                return tenantConfiguration;
            foreach (var entry in (await ConfigurationHttpHelper.GetConfigurations(companyId, siteId)).Where(c => c.IsActive))
            {
                try { using var value = JsonDocument.Parse(entry.Value); tenantConfiguration[entry.Key] = value.RootElement.Clone(); }
                catch (System.Text.Json.JsonException) { tenantConfiguration[entry.Key] = entry.Value; }
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<JobManager>.LogWarning($"No tenant configuration for agent {_agentHash}: {ex.Message}", true);
        }
        return tenantConfiguration;
    }

    /// <summary>
    /// Awaits Tick() again and again until the agent stops or the job sets ShouldStop; with
    /// ticks &gt; 0 only that many times.
    /// </summary>
    private async Task TickUntilStoppedAsync(IAgentJob job, int ticks)
    {
        for (var tick = 1; !_stop.IsCancellationRequested && !job.ShouldStop; tick++)
        {
            try { await job.Tick(); }
            catch (Exception ex) { LoggingHelper<JobManager>.LogError($"Job [[{job.Name}]] tick failed: {ex.Message}", true); }
            if (tick == ticks)
                return;
            try { await Task.Delay(TickDelay, _stop.Token); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Answers one direct message, a JSON object of strings with DirectCommandType and Caller (the
    /// agent to answer): a realtime command of 011 answers by itself; data, requests and
    /// notifications go to AgentCommunicationEventManager; a fragment runs through
    /// FragmentExecutionEngine; StartSshTunnel (UserName, SshPassword, ForwardedPort) and
    /// StopSshTunnel start and stop the agent's SshRunner, which logs its own failures. Unknown
    /// types and failures are answered with success false; a message without type or caller is
    /// logged and dropped.
    /// </summary>
    public async Task DispatchAsync(string message)
    {
        Dictionary<string, string>? request = null;
        try { request = JsonConvert.DeserializeObject<Dictionary<string, string>>(message); } catch (Newtonsoft.Json.JsonException) { }
        if (request?.GetValueOrDefault("Caller") is not { Length: > 0 } caller || request.GetValueOrDefault("DirectCommandType") is not { Length: > 0 } commandType)
        {
            LoggingHelper<JobManager>.LogWarning($"Malformed direct message dropped: {message}", true);
            return;
        }

        LoggingHelper<JobManager>.LogInformation($"Direct message {commandType} from {caller}", true);
        try
        {
            var events = AgentCommunicationEventManager.Instance;
            switch (commandType)
            {
                case nameof(DirectCommandType.AreYouQueen):
                    await RunCommandAsync(new AreYouQueenCommand(caller, _agentHash, _cacheService));
                    break;
                case nameof(DirectCommandType.GetLocalHiveCache):
                    await RunCommandAsync(new GetLocalHiveCacheCommand(caller, request.GetValueOrDefault("AgentHash", _agentHash), _cacheService));
                    break;
                case nameof(DirectCommandType.GetHiveStatusCommand):
                    await RunCommandAsync(new GetHiveStatusCommand(caller, _agentHash, _cacheService));
                    break;
                case nameof(DirectCommandType.ConsumerDiscovery):
                    await RunCommandAsync(new ConsumerDiscoveryCommand(caller, _agentHash, request.GetValueOrDefault("RequestId", ""), request.GetValueOrDefault("DataType", ""),
                        request.ToDictionary(p => p.Key, p => (object)p.Value), _cacheService));
                    break;
                case nameof(DirectCommandType.GetPrinters):
                    await RunCommandAsync(new GetPrintersCommand(caller));
                    break;
                case nameof(DirectCommandType.GetDefaultTicketPrinter):
                    await RunCommandAsync(new GetDefaultTicketPrinterCommand(caller));
                    break;
                case nameof(DirectCommandType.PrintDocument):
                    var copies = int.TryParse(request.GetValueOrDefault("Copies"), out var count) ? count : 1;
                    await RunCommandAsync(request.TryGetValue("Content", out var content)
                        ? new PrintDocumentCommand(caller, request.GetValueOrDefault("PrinterName", ""), content, copies, true)
                        : new PrintDocumentCommand(caller, request.GetValueOrDefault("PrinterName", ""), request.GetValueOrDefault("DocumentPath", ""), copies));
                    break;
                case nameof(DirectCommandType.SendDataToAgent):
                    events.RaiseDataReceived(new AgentDataReceivedEventArgs
                    {
                        SenderAgentHash = caller,
                        ReceiverAgentHash = _agentHash,
                        DataType = request.GetValueOrDefault("DataType", ""),
                        Data = JsonConvert.DeserializeObject<Dictionary<string, object>>(request.GetValueOrDefault("DataPayload") ?? "{}") ?? new(),
                        Metadata = request
                    });
                    Reply(caller, new Dictionary<string, object?> { ["status"] = "success" });
                    break;
                case nameof(DirectCommandType.RequestDataFromAgent):
                    var requested = events.RaiseDataRequested(new AgentDataRequestedEventArgs { RequesterAgentHash = caller, DataType = request.GetValueOrDefault("DataType", ""), Parameters = request });
                    Reply(caller, requested.Handled
                        ? new Dictionary<string, object?> { ["status"] = "success", ["data"] = requested.ResponseData }
                        : new Dictionary<string, object?> { ["status"] = "error", ["error"] = $"No data for type {requested.DataType}" });
                    break;
                case nameof(DirectCommandType.NotifyAgent):
                    events.RaiseNotificationReceived(new AgentNotificationReceivedEventArgs
                    {
                        SenderAgentHash = caller,
                        NotificationType = request.GetValueOrDefault("NotificationType", ""),
                        Message = request.GetValueOrDefault("Message", ""),
                        AdditionalData = request.ToDictionary(p => p.Key, p => (object)p.Value)
                    });
                    Reply(caller, new Dictionary<string, object?> { ["status"] = "success" });
                    break;
                case nameof(DirectCommandType.StartSshTunnel):
                    _sshRunner.UserName = request.GetValueOrDefault("UserName", "");
                    _sshRunner.SshPassword = request.GetValueOrDefault("SshPassword", "");
                    _sshRunner.ForwardedPort = request.GetValueOrDefault("ForwardedPort", "");
                    _sshRunner.RunSsh = true;
                    _sshRunner.StartSsh();
                    Reply(caller, new Dictionary<string, object?> { ["status"] = "success" });
                    break;
                case nameof(DirectCommandType.StopSshTunnel):
                    _sshRunner.StopSsh();
                    Reply(caller, new Dictionary<string, object?> { ["status"] = "success" });
                    break;
                case nameof(DirectCommandType.BaseDirectCommand) when request.ContainsKey("FragmentData"):
                    await ExecuteFragmentAsync(caller, request);
                    break;
                default:
                    LoggingHelper<JobManager>.LogWarning($"Unknown direct command type {commandType} from {caller}", true);
                    Reply(caller, new Dictionary<string, object?> { ["success"] = false, ["error"] = $"Unknown direct command type {commandType}" });
                    break;
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<JobManager>.LogError($"Direct message {commandType} from {caller} failed: {ex.Message}", true);
            Reply(caller, new Dictionary<string, object?> { ["success"] = false, ["error"] = ex.Message });
        }
    }

    /// <summary>
    /// Ticks one realtime command, which sends its own result. Its Name, the Caller of that result,
    /// is this agent's hash, so the hub can tell the requester who answered.
    /// </summary>
    private async Task RunCommandAsync(BaseRealtimeCommand command)
    {
        using (command)
        {
            command.Name = _agentHash;
            await command.Tick();
        }
    }

    /// <summary>
    /// Sends a result to the caller the way the realtime commands do (SendResultToCaller).
    /// </summary>
    private void Reply(string caller, Dictionary<string, object?> result)
    {
        using var reply = new BaseRealtimeCommand { Name = _agentHash, CallingAgentHash = caller };
        reply.SendResultToCaller(JsonConvert.SerializeObject(result));
    }

    /// <summary>
    /// Rebuilds a fragment sent by FragmentDistributionHelper or by a fragment handing itself on
    /// (FragmentData with type names, ContextData), runs it here and sends its FragmentResult back
    /// to the caller.
    /// </summary>
    private async Task ExecuteFragmentAsync(string caller, Dictionary<string, string> request)
    {
        var fragment = JsonConvert.DeserializeObject<IJobFragment>(request["FragmentData"],
            new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All, PreserveReferencesHandling = PreserveReferencesHandling.Objects })!;
        var context = JsonConvert.DeserializeObject<FragmentContext>(request["ContextData"],
            new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, PreserveReferencesHandling = PreserveReferencesHandling.Objects })!;
        context.AgentHash = _agentHash;
        context.CacheService = _cacheService;
        context.Configuration = _configuration;
        context.CancellationToken = _stop.Token;
        var result = await new FragmentExecutionEngine(_cacheService, _configuration).ExecuteFragmentAsync(fragment, context);
        fragment.SendResultToCaller(JsonConvert.SerializeObject(result), caller);
    }
}
