namespace BRIBERIX.Core.Agent.Runtime;

/// <summary>
/// What the agent's start uses of every job. It builds the job with (agentHash, configuration),
/// sets JobId, Name, Parameters, TenantConfiguration, FireAndForget and NextJobId, then awaits
/// Tick() repeatedly; the job guards overlapping ticks itself. ForceKill() stops it at shutdown
/// and Dispose() when it is removed.
/// </summary>
public interface IAgentJob : IDisposable
{
    /// <summary>
    /// Handler of JobTriggered, raised when a job has data (scale, tag or a message) for its host.
    /// </summary>
    delegate void JobTriggeredEventHandler(object sender, JobTriggeredEventArgs e);

    /// <summary>
    /// Raised when the job has data for its host.
    /// </summary>
    event JobTriggeredEventHandler JobTriggered;

    /// <summary>
    /// Job ID assigned by the portal.
    /// </summary>
    int JobId { get; set; }

    /// <summary>
    /// Job name used in logs and messages.
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Hash of the agent running the job.
    /// </summary>
    string AgentHash { get; set; }

    /// <summary>
    /// Job parameters as given by the portal.
    /// </summary>
    Dictionary<string, string> Parameters { get; set; }

    /// <summary>
    /// Tenant settings of the job; values may be JsonElement.
    /// </summary>
    Dictionary<string, object> TenantConfiguration { get; set; }

    /// <summary>
    /// Run once and leave the job after that run.
    /// </summary>
    bool FireAndForget { get; set; }

    /// <summary>
    /// Job queued for this agent after each completed run.
    /// </summary>
    int NextJobId { get; set; }

    /// <summary>
    /// True between StartTick and EndTick.
    /// </summary>
    bool IsRunning { get; set; }

    /// <summary>
    /// Asks long-running ticks to end.
    /// </summary>
    bool ShouldStop { get; set; }

    /// <summary>
    /// One run of the job.
    /// </summary>
    Task Tick();

    /// <summary>
    /// Stops the job at once for a quick shutdown.
    /// </summary>
    void ForceKill();
}
