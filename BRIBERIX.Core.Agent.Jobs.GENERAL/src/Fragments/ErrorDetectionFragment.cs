/*
 * Examines the outcome of a URL check found in shared data and decides whether an alert should go
 * out. ExecuteAsync checks the stop flag and the presence of url_check_result, reads the alert
 * switch and the recipient address, and passes them to AnalyzeUrlCheckResultsAsync. That method
 * builds a dictionary holding the error flag, severity, summary, alert decision and the reasons an
 * alert was held back. The analysis is written back to shared data under error_analysis, cached
 * for ten minutes under a key tied to the shard group, and returned in OutputData, with timing
 * stamped on every exit path.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models.Agent;
using System;
using System.Collections.Generic;

using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Fragment responsible for detecting errors and deciding when to send alerts
    /// </summary>
    public class ErrorDetectionFragment : BaseFragmentCommand
    {
        /// <summary>
        /// Set once per instance from a Guid in "N" format and get-only, so the id cannot change
        /// after construction.
        /// </summary>
        public override string FragmentId { get; } = $"error_detection_{Guid.NewGuid():N}";
        public override FragmentType Type => FragmentType.Process;

        /// <summary>
        /// Approves unconditionally, after logging the first eight characters of the agent hash.
        /// </summary>
        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            LoggingHelper<ErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] CanExecuteAsync: true (Agent: {context.AgentHash.Substring(0, 8)}...)");
            return await Task.FromResult(true);
        }

        public override bool CanExecuteOnAgent(string agentHash)
        {
            return true; // Can execute on any agent
        }

        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Captured before the try so the finally block can measure elapsed time even when the
            // method returns early or throws.
            var fragmentStartTime = DateTime.UtcNow;
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                // The original hash defaults to empty, in which case every agent compares unequal
                // and the run is logged as remote; the flag only chooses which log line is
                // written.
                var originalAgentHash = context.GetSharedData<string>("original_agent_hash", "");
                var isRemoteExecution = context.AgentHash != originalAgentHash;
                
                LoggingHelper<ErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] Starting error detection fragment {FragmentId} on agent {context.AgentHash} (Original: {originalAgentHash.Substring(0, Math.Min(8, originalAgentHash.Length))}...)");
                
                if (isRemoteExecution)
                {
                    LoggingHelper<ErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] 🚀 SUCCESSFULLY executing on REMOTE agent {context.AgentHash.Substring(0, 8)}... (distributed execution)");
                }
                else
                {
                    LoggingHelper<ErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] ✅ Executing on LOCAL agent {context.AgentHash.Substring(0, 8)}...");
                }

                // Check stop signal
                if (context.GetSharedData<bool>("shouldStop"))
                {
                    // When the shouldStop flag is set, the run ends as a failure before any
                    // analysis or caching happens.
                    result.ErrorMessage = "Fragment stopped due to stop signal";
                    return result;
                }

                // Get URL check results from the previous fragment
                var urlCheckResult = context.GetSharedData<Dictionary<string, object>>("url_check_result");
                if (urlCheckResult == null)
                {
                    // Without the earlier check result the fragment fails and writes nothing to
                    // shared data or the cache.
                    result.ErrorMessage = "No URL check result available for error detection";
                    return result;
                }

                // Get alerting configuration
                var sendAlertWhenError = context.GetSharedData<bool>("send_alert_when_error", true); // Default to true
                // Alerts default to enabled, but with the empty default address no alert is
                // decided, because shouldSendAlert also requires a non-empty email.
                var emailToSendTo = context.GetSharedData<string>("email_to_send_alert_to", "");

                LoggingHelper<ErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] Analyzing URL check results. SendAlert: {sendAlertWhenError}, Email: {(!string.IsNullOrEmpty(emailToSendTo) ? "provided" : "not provided")}");

                // Analyze the results for errors
                var errorAnalysis = await AnalyzeUrlCheckResultsAsync(urlCheckResult, sendAlertWhenError, emailToSendTo);
                
                // Store the analysis in shared data
                context.SetSharedData("error_analysis", errorAnalysis);

                // Store in cache
                var cacheKey = "error_analysis_" + context.ShardGroupId;
                // The key includes ShardGroupId so each shard group keeps its own analysis, and
                // the entry expires after ten minutes.
                await context.CacheService.SetAsync(cacheKey, errorAnalysis, TimeSpan.FromMinutes(10));

                result.Success = true;
                result.OutputData["error_analysis"] = errorAnalysis;
                result.OutputData["cache_key"] = cacheKey;
                
                // Both keys are read by index; the analysis dictionary sets them on its normal
                // path and again in its failure handler.
                LoggingHelper<ErrorDetectionFragment>.LogInformation($"ErrorDetectionFragment executed successfully. HasError: {errorAnalysis["has_error"]}, ShouldSendAlert: {errorAnalysis["should_send_alert"]}");
            }
            catch (Exception ex)
            {
                LoggingHelper<ErrorDetectionFragment>.LogError($"Error in error detection fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                // Also runs after the early returns, so stopped runs and runs with missing input
                // still carry ExecutionTime and CompletedAt.
                result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
                result.CompletedAt = DateTime.UtcNow;
            }

            return result;
        }

        private async Task<Dictionary<string, object>> AnalyzeUrlCheckResultsAsync(
            Dictionary<string, object> urlCheckResult, 
            bool sendAlertWhenError, 
            string emailToSendTo)
        {
            // The settings are recorded first, so they remain in the result even if the analysis
            // below throws.
            var analysis = new Dictionary<string, object>
            {
                ["timestamp"] = DateTime.UtcNow,
                ["fragment_id"] = this.FragmentId,
                ["send_alert_when_error_setting"] = sendAlertWhenError,
                ["email_provided"] = !string.IsNullOrEmpty(emailToSendTo),
                ["email_to_send_to"] = emailToSendTo
            };

            try
            {
                // Simulate some analysis time
                await Task.Delay(50);

                // Extract data from URL check results
                var url = urlCheckResult.GetValueOrDefault("url", "").ToString();
                // Missing url, status or error_message entries become empty strings.
                var status = urlCheckResult.GetValueOrDefault("status", "").ToString();
                // The default 0 is boxed as an int, so a missing status code still matches the int
                // patterns below as 0; a code stored as another numeric type does not match them.
                var httpStatusCode = urlCheckResult.GetValueOrDefault("http_status_code", 0);
                var errorMessage = urlCheckResult.GetValueOrDefault("error_message", "").ToString();
                var responseTimeMs = urlCheckResult.GetValueOrDefault("response_time_ms", 0.0);

                // Determine if there's an error
                bool hasError = false;
                string errorSeverity = "none";
                string errorSummary = "";

                // Check status first
                if (status.Equals("error", StringComparison.OrdinalIgnoreCase))
                {
                    // A status of error, in any casing, marks a failure regardless of the HTTP
                    // code.
                    hasError = true;
                }
                
                // Check HTTP status code - ALL error codes (>= 400)
                if (!hasError && httpStatusCode is int statusCode && statusCode >= 400)
                {
                    // Any code of 400 or above is an error even when the status is not error; for
                    // example, status ok with code 404 yields hasError true.
                    hasError = true;
                }

                // Determine error severity
                if (hasError)
                {
                    // Severity follows the code: 503 gives critical and 404 gives warning. An int
                    // below 400 reaches here only through the status check, so status error with a
                    // missing code, read as 0, gives error. A non-int value, such as null stored
                    // under the key, gives critical.
                    if (httpStatusCode is int statusCodeForSeverity)
                    {
                        if (statusCodeForSeverity >= 500)
                            errorSeverity = "critical";
                        else if (statusCodeForSeverity >= 400)
                            errorSeverity = "warning";
                        else
                            errorSeverity = "error";
                    }
                    else
                    {
                        // Default to critical if no HTTP status code information
                        errorSeverity = "critical";
                    }
                }

                // Determine if we should send an alert
                bool shouldSendAlert = hasError && sendAlertWhenError && !string.IsNullOrEmpty(emailToSendTo);

                // Create error summary
                if (hasError)
                {
                    // An explicit error_message takes priority. Otherwise a code of 400 or more
                    // yields text such as HTTP 404 error, and anything else falls back to the
                    // generic message.
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        errorSummary = errorMessage;
                    }
                    else if (httpStatusCode is int statusCodeForSummary && statusCodeForSummary >= 400)
                    {
                        errorSummary = $"HTTP {statusCodeForSummary} error";
                    }
                    else
                    {
                        errorSummary = "Unknown error occurred";
                    }
                }

                analysis["url"] = url;
                analysis["has_error"] = hasError;
                analysis["error_severity"] = errorSeverity;
                analysis["error_summary"] = errorSummary;
                analysis["should_send_alert"] = shouldSendAlert;
                // Holds the object read from the input, or a boxed 0 when the key was missing.
                analysis["http_status_code"] = httpStatusCode;
                analysis["response_time_ms"] = responseTimeMs;

                // Add reasoning for alert decision
                var alertReasons = new List<string>();
                // Reasons are listed only when there is an error; a healthy URL leaves the list
                // empty, and an error with both conditions unmet lists both reasons.
                if (hasError)
                {
                    if (!sendAlertWhenError)
                        alertReasons.Add("Alert on error is disabled");
                    if (string.IsNullOrEmpty(emailToSendTo))
                        alertReasons.Add("No email address provided");
                }

                analysis["alert_blocking_reasons"] = alertReasons;

                // Create detailed alert context for sending
                if (shouldSendAlert)
                {
                    // Built only when an alert is due, so its presence always matches
                    // should_send_alert being true.
                    analysis["alert_context"] = new Dictionary<string, object>
                    {
                        ["alert_type"] = "url_check_failure",
                        ["url"] = url,
                        ["error_time"] = DateTime.UtcNow,
                        ["error_details"] = errorSummary,
                        ["response_time_ms"] = responseTimeMs,
                        ["severity"] = errorSeverity
                    };
                }

                LoggingHelper<ErrorDetectionFragment>.LogInformation($"Error analysis completed - URL: {url}, HasError: {hasError}, Severity: {errorSeverity}, ShouldAlert: {shouldSendAlert}");

                if (hasError)
                {
                    // The F0 format shows the response time rounded to whole milliseconds in the
                    // warning.
                    LoggingHelper<ErrorDetectionFragment>.LogWarning($"URL error detected - {errorSummary} (Response time: {responseTimeMs:F0}ms)");
                }

                if (shouldSendAlert)
                {
                    LoggingHelper<ErrorDetectionFragment>.LogInformation($"Alert will be sent to: {emailToSendTo}");
                }
                else if (hasError && alertReasons.Count > 0)
                {
                    // Reached only for errors that were not alerted, and in exactly that case at
                    // least one reason has been recorded.
                    LoggingHelper<ErrorDetectionFragment>.LogInformation($"Alert not sent due to: {string.Join(", ", alertReasons)}");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ErrorDetectionFragment>.LogError($"Error during analysis: {ex.Message}");
                analysis["analysis_error"] = ex.Message;
                // If anything above throws, the result is forced into the error state with no
                // alert, and any keys already written stay in the dictionary.
                analysis["has_error"] = true; // Default to error state if we can't analyze
                analysis["should_send_alert"] = false;
            }

            return analysis;
        }
    }
}
