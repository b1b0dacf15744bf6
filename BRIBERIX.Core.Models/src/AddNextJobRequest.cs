namespace BRIBERIX.Core.Models;

/// <summary>
/// Body of the portal's JobManager/AddNextJob call.
/// </summary>
public class AddNextJobRequest
{
    public string AgentHash { get; set; } = string.Empty;
    public int NextJobId { get; set; }
}
