namespace BRIBERIX.Core.Models;

/// <summary>
/// Body of the portal's JobManager/AddAgentToJob call.
/// </summary>
public class AddAgentToJobRequest
{
    public string AgentHash { get; set; } = string.Empty;
    public int JobId { get; set; }
}
