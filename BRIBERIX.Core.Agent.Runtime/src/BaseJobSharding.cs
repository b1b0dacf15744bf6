using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Runtime;

/// <summary>
/// Base class for jobs whose work is split into fragments. The fragments a job registers run
/// through FragmentExecutionEngine; a job with no fragments runs its traditional path.
/// </summary>
public abstract class BaseJobSharding : BaseJob
{
    /// <summary>
    /// Null until the first InitializeSharding, which also registers the fragments.
    /// </summary>
    private FragmentExecutionEngine? _executionEngine;

    /// <summary>
    /// Cache shared by the job and its fragments.
    /// </summary>
    protected ICacheService CacheService { get; }

    /// <summary>
    /// Fragments registered through AddFragment, run in this order.
    /// </summary>
    protected List<IJobFragment> Fragments { get; } = new();

    /// <summary>
    /// True when the last InitializeSharding found sharding enabled.
    /// </summary>
    public bool IsSharded { get; private set; }

    /// <summary>
    /// Agent that asked for this job's fragments; fragment results are sent to it. Null runs keep
    /// results local.
    /// </summary>
    public string? CallerHash { get; set; }

    protected BaseJobSharding(string agentHash, IConfigurationRoot configuration, ICacheService cacheService)
        : base(agentHash, configuration)
    {
        CacheService = cacheService;
    }

    /// <summary>
    /// Runs one tick for jobs without a Tick of their own: fragments when sharding is enabled and
    /// they succeed, else the traditional path.
    /// </summary>
    public override async Task Tick()
    {
        if (IsRunning)
            return;

        StartTick();
        try
        {
            InitializeSharding();
            if (!ShouldEnableSharding() || !await ExecuteWithShardingAsync())
                await ExecuteTraditionalJobAsync();
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseJobSharding>.LogError($"Error in job [[{Name}]]: {ex.Message}");
        }
        finally
        {
            EndTick();
        }
    }

    /// <summary>
    /// Adds a fragment and hands it the job's ID and parameters.
    /// </summary>
    protected void AddFragment(IJobFragment fragment)
    {
        fragment.ParentJobId = JobId.ToString();
        if (fragment is BaseFragmentCommand command)
            command.ParentJobParameters = new Dictionary<string, string>(Parameters ?? new());
        Fragments.Add(fragment);
    }

    /// <summary>
    /// Registers the job's fragments through AddFragment; none by default.
    /// </summary>
    protected virtual void RegisterDefaultFragments()
    {
    }

    /// <summary>
    /// Called at the start of every tick. The fragments are registered and the engine built only on
    /// the first call; later calls only refresh IsSharded.
    /// </summary>
    protected virtual void InitializeSharding()
    {
        if (_executionEngine == null)
        {
            RegisterDefaultFragments();
            _executionEngine = new FragmentExecutionEngine(CacheService, Configuration);
            _executionEngine.SetJobInstance(this);
        }
        IsSharded = ShouldEnableSharding();
    }

    /// <summary>
    /// Sharding is enabled when the job has fragments.
    /// </summary>
    protected virtual bool ShouldEnableSharding()
    {
        return Fragments.Count > 0;
    }

    /// <summary>
    /// Runs the fragments; true when all of them succeeded.
    /// </summary>
    protected virtual async Task<bool> ExecuteWithShardingAsync()
    {
        var result = await ExecuteShardsAsync();
        return result.TotalFragmentCount > 0 && result.AllFragmentsSucceeded;
    }

    /// <summary>
    /// Runs the fragments in order through FragmentExecutionEngine on one new context, telling the
    /// engine which online agents could take remote fragments.
    /// </summary>
    protected virtual async Task<ShardExecutionResult> ExecuteShardsAsync()
    {
        if (_executionEngine == null)
            InitializeSharding();

        var context = CreateFragmentContext();
        var remoteAgents = await GetAvailableAgentsAsync();
        var localFragments = Fragments.Count(f => f.CanExecuteOnAgent(AgentHash ?? ""));
        context.SetSharedData("has_remote_agents", remoteAgents.Count > 0);
        context.SetSharedData("available_remote_agents", remoteAgents.Count);
        context.SetSharedData("local_executable_fragments", localFragments);
        context.SetSharedData("remote_only_fragments", Fragments.Count - localFragments);

        return await _executionEngine!.ExecuteFragmentsAsync(Fragments, context);
    }

    /// <summary>
    /// The job's work without fragments.
    /// </summary>
    protected abstract Task ExecuteTraditionalJobAsync();

    /// <summary>
    /// Context for one run of the fragments. The job's parameters go into SharedData as text, which
    /// GetSharedData reads as the type asked for; "shouldStop" holds ShouldStop.
    /// </summary>
    protected virtual FragmentContext CreateFragmentContext()
    {
        var context = new FragmentContext
        {
            JobId = JobId,
            AgentHash = AgentHash ?? string.Empty,
            JobName = Name ?? string.Empty,
            ShardGroupId = $"{JobId}_{Guid.NewGuid():N}",
            Configuration = Configuration,
            CacheService = CacheService,
            CancellationToken = CancellationToken
        };

        foreach (var (key, value) in Parameters ?? new())
        {
            context.SetSharedData(key, value);
        }
        context.SetSharedData("shouldStop", ShouldStop);

        return context;
    }

    /// <summary>
    /// Sharding state for monitoring.
    /// </summary>
    public virtual object GetShardingStatus()
    {
        return new
        {
            JobId,
            JobName = Name,
            IsSharded,
            FragmentCount = Fragments.Count,
            Fragments = Fragments.Select(f => new { f.FragmentId, Type = f.Type.ToString() }).ToList()
        };
    }

    /// <summary>
    /// Called by the host after it has set Parameters.
    /// </summary>
    public virtual void OnParametersSet()
    {
        LoggingHelper<BaseJobSharding>.LogInformation($"Parameters set for job [[{Name}]]: {Parameters?.Count ?? 0}");
    }

    /// <summary>
    /// Hashes of the other agents the portal reports online.
    /// </summary>
    protected async Task<List<string>> GetAvailableAgentsAsync()
    {
        var agents = await HttpHelper.GetOnlineAgents();
        return agents.Select(a => a.Hash).Where(h => !string.IsNullOrEmpty(h) && h != AgentHash).ToList();
    }

    /// <summary>
    /// True when the portal reports the agent online.
    /// </summary>
    protected async Task<bool> IsAgentOnlineAsync(string agentHash)
    {
        var agents = await HttpHelper.GetOnlineAgents();
        return agents.Any(a => a.Hash == agentHash);
    }

    /// <summary>
    /// Agent to send fragment results to, or null.
    /// </summary>
    public string? GetCallerHash()
    {
        return CallerHash;
    }
}
