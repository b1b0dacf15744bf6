using System;
using System.Threading.Tasks;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Agent;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Agent verification test fragment - reports which agent executed it back to the caller
    /// Tests communication between agents without fetching database
    /// </summary>
    public class AgentVerificationTestFragment : IJobFragment
    {
        public FragmentType Type => FragmentType.Local;

        public string FragmentId { get; set; } = string.Empty;
        public string ParentJobId { get; set; } = string.Empty;

        public AgentVerificationTestFragment()
        {
            // Each instance gets its own GUID-based id so parallel or repeated runs can be told
            // apart in logs.
            FragmentId = $"agent_verification_test_{Guid.NewGuid():N}";
        }

        /// <summary>
        /// Execute the agent verification test
        /// </summary>
        public async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Success starts false so cancellation and exceptions return a failed result without
            // extra assignments.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<AgentVerificationTestFragment>.LogInformation($"Starting agent verification test fragment {FragmentId}", isUserRequested: true);

                if (context.CancellationToken.IsCancellationRequested)
                {
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Get test context
                bool testMode = context.GetSharedData("test_mode", false);
                // Missing hashes fall back to "unknown" so the Substring calls below never see
                // null.
                string originalAgentHash = context.GetSharedData<string>("original_agent_hash", null) ?? "unknown";

                // Get current agent hash from context
                string currentAgentHash = context.AgentHash ?? "unknown";

                // Only the first 8 characters of each hash are logged; Math.Min keeps shorter
                // values such as "unknown" from throwing.
                LoggingHelper<AgentVerificationTestFragment>.LogInformation($"Agent verification test executing - Original agent: {originalAgentHash.Substring(0, Math.Min(8, originalAgentHash.Length))}..., " +
                    $"Current agent: {currentAgentHash.Substring(0, Math.Min(8, currentAgentHash.Length))}..., " +
                    $"Test mode: {testMode}", isUserRequested: true);

                // Simulate some processing time
                await Task.Delay(500);

                LoggingHelper<AgentVerificationTestFragment>.LogInformation($"Agent verification test fragment {FragmentId} completed successfully on agent {currentAgentHash.Substring(0, Math.Min(8, currentAgentHash.Length))}...", isUserRequested: true);

                result.Success = true;
                result.OutputData["execution_agent"] = currentAgentHash;
                result.OutputData["original_agent"] = originalAgentHash;
                result.OutputData["test_mode"] = testMode.ToString();
                // The timestamp is formatted as text with a literal UTC suffix, so readers get a
                // string rather than a DateTime.
                result.OutputData["execution_time"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff UTC");
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentVerificationTestFragment>.LogError($"Error in agent verification test fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Check if this fragment can be executed
        /// </summary>
        public async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            await Task.Delay(1); // Make it properly async
            // This fragment can always be executed - it's a simple test
            return true;
        }

        /// <summary>
        /// Check if this fragment can be executed on a specific agent
        /// </summary>
        public bool CanExecuteOnAgent(string agentHash)
        {
            // A null agentHash throws here before true is returned, because Substring is called on
            // it unguarded.
            LoggingHelper<AgentVerificationTestFragment>.LogInformation($"Agent verification test fragment CAN execute on agent {agentHash.Substring(0, Math.Min(8, agentHash.Length))}... (supports local fallback)", isUserRequested: true);
            // This test fragment can be executed locally if the target agent doesn't have the required job type
            // This enables graceful fallback execution on the service agent
            return true;
        }

        /// <summary>
        /// Send the verification result back to the caller agent
        /// </summary>
        public void SendResultToCaller(string jsonResult, string callerHash = null)
        {
            // With no caller hash nothing is sent and nothing is logged.
            if (!string.IsNullOrEmpty(callerHash))
            {
                LoggingHelper<AgentVerificationTestFragment>.LogInformation($"Sending agent verification test result to caller {callerHash.Substring(0, Math.Min(8, callerHash.Length))}...: {jsonResult}", isUserRequested: true);

                // Wait blocks the thread until the send completes; a failure is only logged, so
                // the caller is never told when delivery fails.
                try
                {
                    // Send result back to caller using existing communication system
                    HttpHelper.Send(new SendAgentMessageRequest
                    {
                        AgentHash = callerHash,
                        Message = jsonResult,
                        Caller = "AgentVerificationTestFragment",
                        Level = 0,
                        Method = "SendResultToCaller"
                    }).Wait();
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentVerificationTestFragment>.LogError($"Error sending result to caller: {ex.Message}");
                }
            }
        }
    }
}
