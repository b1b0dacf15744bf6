namespace BRIBERIX.Core.Models;

/// <summary>
/// A group of jobs; its jobs are linked through JobGroupMembershipModel and its agents through
/// AgentJobGroupAssignmentModel.
/// </summary>
public class JobGroupModel
{
    public int Id { get; set; }
}
