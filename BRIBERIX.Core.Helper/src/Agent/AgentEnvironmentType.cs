namespace BRIBERIX.Core.Helper.Agent;

/// <summary>
/// Denotes what environment Agent is being deployed in.
/// </summary>
public enum AgentEnvironmentType
{
    /// <summary>
    /// Chosen when the agent is deployed.
    /// </summary>
    Development,
    Production
}
