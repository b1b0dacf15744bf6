namespace BRIBERIX.Core.Models;

/// <summary>
/// Body of the portal's JobManager/DeleteJob call.
/// </summary>
public class DeleteJobRequest
{
    public int JobId { get; set; }
}
