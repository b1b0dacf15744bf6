/*
 * Runs a simulated one-second hardware step only on agents whose hash starts with a configurable
 * prefix, compared case-insensitively, and checks that prefix in CanExecuteOnAgent,
 * CanExecuteAsync and again inside ExecuteAsync. ExecuteAsync returns a FragmentResult that stays
 * failed, with an ErrorMessage, on cancellation, a prefix mismatch or an exception. On success it
 * fills OutputData with the agent, the prefix, an operation label and a UTC timestamp.
 * SendResultToCaller works apart from execution: it pushes a JSON string to another agent through
 * HttpHelper.Send and blocks until the send finishes.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    public class HardwareSpecificTestFragment : IJobFragment
    {
        /// <summary>
        /// Set once in the constructor and used by all three prefix checks; with the default
        /// "SCALE_", a hash such as "scale_01ab" passes and "AGENT_01" fails.
        /// </summary>
        private readonly string _requiredAgentPrefix;

        public FragmentType Type => FragmentType.Local; // Not distributable across different agents

        public string FragmentId { get; set; } = string.Empty;
        public string ParentJobId { get; set; } = string.Empty;

        public HardwareSpecificTestFragment(string requiredAgentPrefix = "SCALE_")
        {
            // The "N" format gives 32 hex digits without hyphens, so each instance starts with its
            // own id, though the public setter can replace it.
            FragmentId = $"hardware_specific_test_{Guid.NewGuid():N}";
            _requiredAgentPrefix = requiredAgentPrefix;
        }

        public async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // The result starts as failed, so every early return below reports failure, and only
            // the end of the try block sets Success to true.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<HardwareSpecificTestFragment>.LogInformation(
                    $"Starting hardware-specific test fragment {FragmentId}", true);

                // Check for early cancellation
                if (context.CancellationToken.IsCancellationRequested)
                {
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Validate that we're running on the correct type of agent
                var currentAgentHash = context.AgentHash ?? "unknown";
                // The prefix is checked again here because ExecuteAsync can be reached without
                // CanExecuteAsync; a null AgentHash becomes "unknown", which only matches a prefix
                // that "unknown" itself starts with.
                if (!currentAgentHash.StartsWith(_requiredAgentPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Math.Min keeps Substring in range, so a hash shorter than eight characters,
                    // such as "abc", is printed whole instead of throwing.
                    result.ErrorMessage = 
                        $"This fragment requires an agent with prefix '{_requiredAgentPrefix}' " +
                        $"but is running on agent {currentAgentHash.Substring(0, Math.Min(8, currentAgentHash.Length))}...";
                    
                    LoggingHelper<HardwareSpecificTestFragment>.LogError(result.ErrorMessage, true);
                    return result;
                }

                LoggingHelper<HardwareSpecificTestFragment>.LogInformation(
                    $"Hardware-specific fragment executing on compatible agent {currentAgentHash.Substring(0, Math.Min(8, currentAgentHash.Length))}...", true);

                // Simulate the hardware operation
                await Task.Delay(1000);

                LoggingHelper<HardwareSpecificTestFragment>.LogInformation(
                    $"Hardware-specific test fragment {FragmentId} completed successfully on compatible agent", true);

                // Mark as successful with detailed output
                result.Success = true; 
                result.OutputData["execution_agent"] = currentAgentHash;
                result.OutputData["required_prefix"] = _requiredAgentPrefix;
                result.OutputData["hardware_operation"] = "simulated_scale_reading";
                // Stored as a formatted string rather than a DateTime.
                result.OutputData["execution_time"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff UTC");
            }
            catch (Exception ex)
            {
                LoggingHelper<HardwareSpecificTestFragment>.LogError(
                    $"Error in hardware-specific test fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// A null hash becomes an empty string here, so it fails for any non-empty prefix; the
        /// result is computed before the short delay and returned unchanged after it.
        /// </summary>
        public async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Check if current agent matches the required prefix
            var currentAgentHash = context.AgentHash ?? "";
            var canExecute = currentAgentHash.StartsWith(_requiredAgentPrefix, StringComparison.OrdinalIgnoreCase);
            
            await Task.Delay(1); // Simulate async operation
            return canExecute;
        }
        
        public bool CanExecuteOnAgent(string agentHash)
        {
            var canExecute = agentHash.StartsWith(_requiredAgentPrefix, StringComparison.OrdinalIgnoreCase);
            
            // A match is logged as needing no fallback, and a mismatch as requiring one.
            LoggingHelper<HardwareSpecificTestFragment>.LogInformation(
                $"Hardware-specific fragment {(canExecute ? "CAN" : "CANNOT")} execute on agent {agentHash.Substring(0, Math.Min(8, agentHash.Length))}... " +
                $"(requires prefix '{_requiredAgentPrefix}', {(canExecute ? "NO" : "REQUIRES")} fallback)", true);
            
            return canExecute;
        }

        public void SendResultToCaller(string jsonResult, string? callerHash = null)
        {
            // With a null or empty caller hash nothing is sent or logged.
            if (!string.IsNullOrEmpty(callerHash))
            {
                LoggingHelper<HardwareSpecificTestFragment>.LogInformation(
                    $"Sending hardware-specific test result to caller {callerHash.Substring(0, Math.Min(8, callerHash.Length))}...: {jsonResult}", true);

                try
                {
                    // Wait blocks the calling thread until the send completes, and a failed send
                    // surfaces as an AggregateException that the catch below logs without
                    // rethrowing.
                    HttpHelper.Send(new BRIBERIX.Core.Helper.Agent.SendAgentMessageRequest
                    {
                        AgentHash = callerHash,
                        Message = jsonResult,
                        Caller = "HardwareSpecificTestFragment",
                        Level = 0,
                        Method = "SendResultToCaller"
                    }).Wait();
                }
                catch (Exception e)
                {
                    LoggingHelper<HardwareSpecificTestFragment>.LogError($"Error sending result to caller: {e.Message}");
                }
            }
        }
    }
}
