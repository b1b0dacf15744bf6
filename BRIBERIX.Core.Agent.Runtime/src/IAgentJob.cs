namespace BRIBERIX.Core.Agent.Runtime;

/// <summary>
/// What the agent's start uses of every job. It builds the job with (agentHash, configuration),
/// sets JobId, Name, Parameters and TenantConfiguration, then awaits Tick() repeatedly until
/// ShouldStop; the job guards overlapping ticks itself. Dispose() ends it at shutdown.
/// </summary>
public interface IAgentJob : IDisposable
{
    /// <summary>
    /// Handler of JobTriggered, raised when a job has data (scale, tag or a message) for its host.
    /// </summary>
    delegate void JobTriggeredEventHandler(object sender, JobTriggeredEventArgs e);

    /// <summary>
    /// Job ID assigned by the portal.
    /// </summary>
    int JobId { get; set; }

    /// <summary>
    /// Job name used in logs and messages.
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Job parameters as given by the portal.
    /// </summary>
    Dictionary<string, string> Parameters { get; set; }

    /// <summary>
    /// Tenant settings of the job; values may be JsonElement.
    /// </summary>
    Dictionary<string, object> TenantConfiguration { get; set; }

    /// <summary>
    /// Asks long-running ticks to end.
    /// </summary>
    bool ShouldStop { get; set; }

    /// <summary>
    /// One run of the job.
    /// </summary>
    Task Tick();
}
