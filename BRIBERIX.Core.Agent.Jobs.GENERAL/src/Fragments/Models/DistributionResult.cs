namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments.Models
{
    /// <summary>
    /// Result of trying to hand a fragment to a remote agent
    /// </summary>
    public class DistributionResult
    {
        /// <summary>
        /// True when the remote agent answered
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Agent that took the fragment
        /// </summary>
        public string? RemoteAgentHash { get; set; }

        /// <summary>
        /// Why the distribution failed
        /// </summary>
        public string ErrorMessage { get; set; } = "";
    }
}
