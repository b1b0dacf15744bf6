using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Api;

namespace BRIBERIX.Core.Agent.Runtime.JobFragments
{
    /// <summary>
    /// Base class for fragment commands that provides common functionality
    /// </summary>
    public abstract class BaseFragmentCommand : IJobFragment
    {
        public abstract string FragmentId { get; }
        public abstract FragmentType Type { get; }
        
        /// <summary>
        /// The parent job ID for context
        /// </summary>
        public string ParentJobId { get; set; } = string.Empty;
        
        /// <summary>
        /// Copy of the parent job's parameters
        /// </summary>
        public Dictionary<string, string> ParentJobParameters { get; set; } = new Dictionary<string, string>();
        
        public abstract Task<FragmentResult> ExecuteAsync(FragmentContext context);
        public abstract Task<bool> CanExecuteAsync(FragmentContext context);
        
        /// <summary>
        /// Check if this fragment can run on the specified agent
        /// </summary>
        public virtual bool CanExecuteOnAgent(string agentHash)
        {
            // By default, fragments can run on any agent
            // Override this in derived classes to restrict execution to specific agents
            return true;
        }
        
        /// <summary>
        /// Send the job result message (in JSON format) to the job caller
        /// </summary>
        /// <param name="jsonResult">The JSON-formatted job result</param>
        /// <param name="callerHash">The hash of the caller to send the result to</param>
        public virtual void SendResultToCaller(string jsonResult, string? callerHash = null)
        {
            // A null or empty caller means nothing is sent and nothing is logged.
            if (string.IsNullOrEmpty(callerHash))
            {
                return;
            }

            // The log shows at most the first 8 characters of the caller hash. Math.Min keeps
            // shorter hashes whole instead of throwing.
            try
            {
                // Log that we're sending the fragment result
                LoggingHelper<BaseFragmentCommand>.LogInformation(
                    $"Sending fragment result for {FragmentId} to caller: {callerHash.Substring(0, Math.Min(8, callerHash.Length))}...");

                // Set up HTTP helper with API key if it's not already set
                if (string.IsNullOrEmpty(HttpHelper.API_KEY))
                {
                    // Sets the static key only when empty, so a key set elsewhere wins. Once set,
                    // the value stays for every later HttpHelper user in the process.
                    HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;
                }

                // Send the result back to the caller
                HttpHelper.Send(new SendAgentMessageRequest()
                {
                    AgentHash = callerHash,
                    Message = jsonResult,
                    Caller = "Fragment_" + FragmentId,
                    Level = 0,
                    Method = "SendResultToCaller"
                }).Wait();

                LoggingHelper<BaseFragmentCommand>.LogInformation($"Successfully sent fragment result for {FragmentId}");
            }
            catch (Exception ex)
            {
                // Send failures arrive through Wait() wrapped in an AggregateException. They are
                // logged and not rethrown, so the caller of this method is never told.
                LoggingHelper<BaseFragmentCommand>.LogError($"Error sending fragment result: {ex.Message}");
            }
        }
    }
}
