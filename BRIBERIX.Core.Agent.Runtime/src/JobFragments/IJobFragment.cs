/*
 * Defines one piece of a parent job that can be checked for readiness and agent fit, run
 * asynchronously to a FragmentResult, and reply to its calling agent.
 */
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Runtime.JobFragments
{
    public interface IJobFragment
    {
        string FragmentId { get; }
        string ParentJobId { get; set; }
        FragmentType Type { get; }
        Task<FragmentResult> ExecuteAsync(FragmentContext context);
        Task<bool> CanExecuteAsync(FragmentContext context);
        bool CanExecuteOnAgent(string agentHash);
        void SendResultToCaller(string jsonResult, string callerHash = null);
    }
}
