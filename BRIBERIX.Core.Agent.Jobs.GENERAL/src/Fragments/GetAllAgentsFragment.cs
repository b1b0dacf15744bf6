using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Fragment that retrieves the complete list of all agents from the system
    /// This is a local fragment that can execute on any specified agent
    /// </summary>
    public class GetAllAgentsFragment : BaseFragmentCommand
    {
        public override FragmentType Type => FragmentType.Local;

        /// <summary>
        /// A new id is generated per instance, so two instances never share a FragmentId and logs
        /// can tell separate runs apart.
        /// </summary>
        public override string FragmentId { get; } = $"get_all_agents_{Guid.NewGuid():N}";

        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Success starts false so that every early return and the catch path report failure
            // without setting it again.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<GetAllAgentsFragment>.LogInformation(
                    $"Starting fragment {FragmentId} - Getting all agents from system");

                // Check for early cancellation
                if (context.CancellationToken.IsCancellationRequested)
                {
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Call HttpHelper.GetAllAgents to retrieve all agents
                var allAgents = await HttpHelper.GetAllAgents();

                // A null list ends the fragment before anything is written to shared data, so
                // later fragments find no "all_agents" entry rather than a null one.
                if (allAgents == null)
                {
                    result.ErrorMessage = "Failed to retrieve agents - null response";
                    LoggingHelper<GetAllAgentsFragment>.LogError(
                        $"Fragment {FragmentId} - HttpHelper.GetAllAgents() returned null");
                    return result;
                }

                LoggingHelper<GetAllAgentsFragment>.LogInformation(
                    $"Fragment {FragmentId} - Retrieved {allAgents.Count} agents from system");

                // Store the agent list in shared data for other fragments to use
                context.SetSharedData("all_agents", allAgents);

                // Mark as successful and add output data
                result.Success = true;
                // The same list object goes both into shared data and into the output, so later
                // fragments and the caller see one instance.
                result.OutputData["agent_count"] = allAgents.Count;
                result.OutputData["agents_retrieved"] = allAgents;

                LoggingHelper<GetAllAgentsFragment>.LogInformation(
                    $"Fragment {FragmentId} completed successfully - {allAgents.Count} agents retrieved");
            }
            catch (Exception ex)
            {
                LoggingHelper<GetAllAgentsFragment>.LogError(
                    $"Error in fragment {FragmentId}: {ex.Message}");
                // Exceptions are turned into a failed result instead of escaping, so the caller
                // always gets a FragmentResult.
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Any agent can retrieve the global agent list
            await Task.Delay(1); // Simulate async operation
            return true;
        }

        public override bool CanExecuteOnAgent(string agentHash)
        {
            // Any agent can retrieve the global agent list
            return true;
        }
    }
}
