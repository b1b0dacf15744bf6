using System.Text.Json;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments;

/// <summary>
/// Second fragment that checks IP error results and handles alerting based on error status and email settings
/// </summary>
public class IpErrorDetectionFragment : BaseFragmentCommand
{
    /// <summary>
    /// Fragment type identifier
    /// </summary>
    public override FragmentType Type => FragmentType.Validation;

    /// <summary>
    /// Fragment unique identifier (instance-specific)
    /// </summary>
    public override string FragmentId { get; } = $"ip_error_detection_{Guid.NewGuid():N}";

    /// <summary>
    /// Checks if this fragment can be executed
    /// </summary>
    public override async Task<bool> CanExecuteAsync(FragmentContext context)
    {
        // This fragment can always execute, but the decision to send alerts is made based on IP check results and user settings
        LoggingHelper<IpErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] CanExecuteAsync: true (Agent: {context.AgentHash[..8]}...)");
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Checks whether this fragment can run on the given agent (any agent is accepted)
    /// </summary>
    public override bool CanExecuteOnAgent(string agentHash)
    {
        return true;
    }

    /// <summary>
    /// Executes the IP error detection and alerting logic
    /// </summary>
    public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
    {
        // The start time is taken before the try so that the finally block can always fill
        // ExecutionTime and CompletedAt, even on an early return or an exception.
        var fragmentStartTime = DateTime.UtcNow;
        var result = new FragmentResult
        {
            FragmentId = this.FragmentId,
            Success = false
        };

        try
        {
            // 🎯 DETECT EXECUTION LOCATION: Compare current agent with original agent
            var originalAgentHash = context.GetSharedData<string>("original_agent_hash", "");
            // A missing original hash defaults to an empty string, so any agent with a non-empty
            // hash then counts as remote. This comparison only affects which log line is written.
            var isRemoteExecution = context.AgentHash != originalAgentHash;
            
            // The original hash is sliced to at most 8 characters, so an empty or short stored
            // hash still formats without a range error.
            LoggingHelper<IpErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] Starting IP error detection fragment {this.FragmentId} on agent {context.AgentHash} (Original: {originalAgentHash[..Math.Min(8, originalAgentHash.Length)]}...)");
            
            if (isRemoteExecution)
            {
                LoggingHelper<IpErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] 🚀 SUCCESSFULLY executing on REMOTE agent {context.AgentHash[..8]}... (distributed execution)");
            }
            else
            {
                LoggingHelper<IpErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] ✅ Executing on LOCAL agent {context.AgentHash[..8]}...");
            }

            // Check for stop signal
            if (context.GetSharedData<bool>("shouldStop", false))
            {
                // A stop signal returns Success = false with no error analysis, no shared data and
                // no cache entry written.
                result.ErrorMessage = "Fragment stopped due to stop signal";
                return result;
            }

            // Get IP check results from shared data
            var ipCheckResult = context.GetSharedData<Dictionary<string, object>>("ip_check_result");
            // A missing result, or one that is not a string-to-object dictionary, ends the
            // fragment as failed before any alert settings are read.
            if (ipCheckResult == null)
            {
                result.ErrorMessage = "No IP check result available for error detection";
                return result;
            }

            // Get alert settings from shared data
            var sendAlertWhenError = context.GetSharedData<bool>("send_alert_when_error", true);
            var emailToSendTo = context.GetSharedData<string>("email_to_send_alert_to", "");

            LoggingHelper<IpErrorDetectionFragment>.LogInformation($"[FRAGMENT 2] Analyzing IP check results. SendAlert: {sendAlertWhenError}, Email: {(!string.IsNullOrEmpty(emailToSendTo) ? "provided" : "not provided")}");

            // Analyze IP check results for errors
            var errorAnalysis = await AnalyzeIpCheckResultsAsync(ipCheckResult, sendAlertWhenError, emailToSendTo);

            // Store error analysis results in shared context
            context.SetSharedData("error_analysis", errorAnalysis);

            // Store analysis results in cache using shard group ID for aggregation
            var cacheKey = $"ip_error_analysis_{context.ShardGroupId}";
            // The key depends only on ShardGroupId, so every fragment in the same shard group
            // writes to one entry and the last write wins. The entry expires after 10 minutes.
            await context.CacheService.SetAsync(cacheKey, errorAnalysis, TimeSpan.FromMinutes(10));

            result.Success = true;
            // The same dictionary instance goes to shared data, the cache and the output. A later
            // change to it through one of these references is visible through the others, unless
            // the cache copies it.
            result.OutputData["error_analysis"] = errorAnalysis;
            result.OutputData["cache_key"] = cacheKey;

            LoggingHelper<IpErrorDetectionFragment>.LogInformation($"IpErrorDetectionFragment executed successfully. HasError: {errorAnalysis["has_error"]}, ShouldSendAlert: {errorAnalysis["should_send_alert"]}");
        }
        catch (Exception ex)
        {
            LoggingHelper<IpErrorDetectionFragment>.LogError($"Error in IP error detection fragment {this.FragmentId}: {ex.Message}");
            // On failure, Success stays false and only the exception message is kept. The analysis
            // is not stored anywhere.
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
            result.CompletedAt = DateTime.UtcNow;
        }

        return result;
    }

    /// <summary>
    /// Analyzes IP check results to determine if there are errors and if alerts should be sent
    /// </summary>
    private async Task<Dictionary<string, object>> AnalyzeIpCheckResultsAsync(Dictionary<string, object> ipCheckResult, bool sendAlertWhenError, string emailToSendTo)
    {
        // These base fields are set before the try block, so they are present even when the
        // analysis itself fails.
        var errorAnalysis = new Dictionary<string, object>
        {
            ["timestamp"] = DateTime.UtcNow,
            ["fragment_id"] = this.FragmentId,
            ["send_alert_when_error_setting"] = sendAlertWhenError,
            ["email_provided"] = !string.IsNullOrEmpty(emailToSendTo),
            ["email_to_send_to"] = emailToSendTo
        };

        // Simulate analysis time
        await Task.Delay(50);

        try
        {
            // Extract IP check details
            var ipAddress = ipCheckResult.GetValueOrDefault("ip_address", "").ToString();
            var status = ipCheckResult.GetValueOrDefault("status", "").ToString();
            // is_reachable defaults to false, so a result without that key counts as unreachable.
            // It is then treated as an error of critical severity.
            var isReachable = ipCheckResult.GetValueOrDefault("is_reachable", false);
            var errorMessage = ipCheckResult.GetValueOrDefault("error_message", "").ToString();
            var responseTimeMs = ipCheckResult.GetValueOrDefault("response_time_ms", 0.0);
            var checkMethod = ipCheckResult.GetValueOrDefault("check_method", "").ToString();

            // Determine if there's an error
            var hasError = status.Equals("error", StringComparison.OrdinalIgnoreCase) || !(bool)isReachable;

            // Determine error severity
            string errorSeverity = "none";
            if (hasError)
            {
                var responseTime = Convert.ToDouble(responseTimeMs);
                // Unreachable is always critical, whatever the response time. For a reachable host
                // whose status is "error": 12000 ms is critical, 7000 ms is a warning, and 800 ms
                // is plain "error". The bounds are strict, so exactly 10000 ms is a warning and
                // exactly 5000 ms is "error".
                if (!(bool)isReachable || responseTime > 10000) // > 10 seconds
                {
                    errorSeverity = "critical";
                }
                else if (responseTime > 5000) // > 5 seconds
                {
                    errorSeverity = "warning";
                }
                else
                {
                    errorSeverity = "error";
                }
            }

            // Determine if alert should be sent
            bool shouldSendAlert = hasError && sendAlertWhenError && !string.IsNullOrEmpty(emailToSendTo);

            // Create error summary
            var errorSummary = "";
            if (hasError)
            {
                // An explicit error message from the check takes priority over the generated
                // summaries.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    errorSummary = errorMessage;
                }
                else if (!(bool)isReachable)
                {
                    errorSummary = $"IP {ipAddress} is not reachable via {checkMethod}";
                }
                else
                {
                    errorSummary = $"IP connectivity issue detected";
                }
            }

            // Populate error analysis
            errorAnalysis["ip_address"] = ipAddress;
            errorAnalysis["has_error"] = hasError;
            errorAnalysis["error_severity"] = errorSeverity;
            errorAnalysis["error_summary"] = errorSummary;
            errorAnalysis["should_send_alert"] = shouldSendAlert;
            errorAnalysis["is_reachable"] = isReachable;
            errorAnalysis["response_time_ms"] = responseTimeMs;
            errorAnalysis["check_method"] = checkMethod;

            // Add alert decision context
            var alertBlockingReasons = new List<string>();
            if (hasError)
            {
                // Blocking reasons are recorded only when there is an error. A healthy result
                // therefore always has an empty list, even when alerting is disabled.
                if (!sendAlertWhenError) alertBlockingReasons.Add("Alert on error is disabled");
                if (string.IsNullOrEmpty(emailToSendTo)) alertBlockingReasons.Add("No email address provided");
            }

            errorAnalysis["alert_blocking_reasons"] = alertBlockingReasons;

            // If alert is going to be sent, add alert context
            if (shouldSendAlert)
            {
                // alert_context exists only when should_send_alert is true, so consumers must
                // check for the key before reading it.
                errorAnalysis["alert_context"] = new Dictionary<string, object>
                {
                    ["alert_type"] = "ip_connectivity_failure",
                    ["ip_address"] = ipAddress,
                    ["error_time"] = DateTime.UtcNow,
                    ["error_details"] = errorSummary,
                    ["response_time_ms"] = responseTimeMs,
                    ["severity"] = errorSeverity,
                    ["check_method"] = checkMethod
                };
            }

            LoggingHelper<IpErrorDetectionFragment>.LogInformation($"IP error analysis completed - IP: {ipAddress}, HasError: {hasError}, Severity: {errorSeverity}, ShouldAlert: {shouldSendAlert}");

            if (hasError)
            {
                LoggingHelper<IpErrorDetectionFragment>.LogWarning($"IP connectivity issue detected - {errorSummary} (Response time: {responseTimeMs:F0}ms, Method: {checkMethod})");
            }

            if (shouldSendAlert)
            {
                LoggingHelper<IpErrorDetectionFragment>.LogInformation($"Alert will be sent to: {emailToSendTo}");
            }
            else if (hasError && alertBlockingReasons.Count > 0)
            {
                LoggingHelper<IpErrorDetectionFragment>.LogInformation($"Alert not sent due to: {string.Join(", ", alertBlockingReasons)}");
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<IpErrorDetectionFragment>.LogError($"Error during IP analysis: {ex.Message}");
            errorAnalysis["analysis_error"] = ex.Message;
            // A failed analysis is reported as an error but never triggers an alert. Keys set
            // before the failure point may still be present alongside analysis_error.
            errorAnalysis["has_error"] = true; // Assume error if we can't analyze
            errorAnalysis["should_send_alert"] = false; // Don't send alert if analysis failed
        }

        return errorAnalysis;
    }
}
