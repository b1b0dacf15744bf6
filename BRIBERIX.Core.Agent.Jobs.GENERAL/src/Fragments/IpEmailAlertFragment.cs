/*
 * Sends a plain-text email alert about an IP connectivity error found earlier in the job, after
 * first trying to hand the whole fragment to another agent. ExecuteAsync compares the current
 * agent hash with the shared "original_agent_hash". On the originating agent it calls
 * TryDistributeToRemoteAgentAsync and returns early if a remote run reports success; otherwise it
 * runs the fragment locally. The local path reads the shared "error_analysis" dictionary, and when
 * an alert is asked for, SendEmailAlertAsync builds the subject and body through CreateEmailBody
 * and GetRecommendedActions and sends them via SendEmailAsync with SMTP settings from shared data.
 * The outcome is written back to shared data and to the cache service.
 */
using BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments.Models;
using BRIBERIX.Core.Agent.Runtime.Commands;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models.Hive;
using Newtonsoft.Json;
using System.Net.Mail;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Fragment 3: Sends email alerts for IP connectivity errors
    /// </summary>
    public class IpEmailAlertFragment : BaseFragmentCommand
    {
        /// <summary>
        /// Each instance gets a fresh id from a GUID in "N" format (32 hex digits, no hyphens), so
        /// two instances never share an id. The id is also sent explicitly with the distribution
        /// request.
        /// </summary>
        public override string FragmentId { get; } = $"ip_email_alert_{Guid.NewGuid():N}";

        public override FragmentType Type => FragmentType.Output; // Email alert is an output fragment

        /// <summary>
        /// Returns true for every context; the only work is the log line, which slices the first
        /// eight characters of the agent hash.
        /// </summary>
        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] CanExecuteAsync: true (Agent: {context.AgentHash[..8]}...)");
            // Task.FromResult is already completed, so the await adds no real asynchronous work.
            return await Task.FromResult(true);
        }

        public override bool CanExecuteOnAgent(string agentHash)
        {
            // Can execute on any agent since it just needs SMTP configuration from job parameters
            return true;
        }

        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Captured before any work so the finally block can measure the whole run, including
            // the distribution attempt and any early return.
            var fragmentStartTime = DateTime.UtcNow;
            // Starts as a failure. Only the paths that set Success explicitly (remote success, no
            // alert needed, or the email outcome) can report success, so every other early return
            // or exception leaves it false.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                // Distribution logic - check if we should execute locally or on remote agent
                var originalAgentHash = context.GetSharedData<string>("original_agent_hash", "");
                // On the originating agent the two hashes match, which is what starts
                // distribution. When no original hash is stored, the empty default differs from
                // any non-empty agent hash, so the run counts as remote and no distribution is
                // attempted.
                var isRemoteExecution = context.AgentHash != originalAgentHash;

                // Math.Min keeps the slice inside the string, so an empty or short original hash
                // is logged as is instead of throwing.
                LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] Starting IP email alert fragment {FragmentId} on agent {context.AgentHash} (Original: {originalAgentHash[..Math.Min(8, originalAgentHash.Length)]}...)");

                // The remote branch only logs and then falls through to the same checks and email
                // sending below. This means a remote agent never tries to distribute the fragment
                // again.
                if (isRemoteExecution)
                {
                    // This IS remote execution - execute locally
                    LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] 🚀 SUCCESSFULLY executing on REMOTE agent {context.AgentHash[..8]}... (this proves fragment distribution works!)");

                    // The actual execution logic continues below in the try block
                    // BaseDirectCommand will handle sending the response back to the caller
                    LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] 📤 Remote execution completed - BaseDirectCommand will send response automatically");
                }
                else
                {
                    // This is the original agent - try to distribute to remote agent first
                    LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] 📡 Attempting to distribute to REMOTE agent via BaseDirectCommand...");

                    // Every failure here, including exceptions, comes back as a result with
                    // Success false, so the code below can fall back to local execution without
                    // its own try.
                    var distributionResult = await TryDistributeToRemoteAgentAsync(context);
                    if (distributionResult.Success)
                    {
                        LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] ✅ Successfully distributed to remote agent {distributionResult.RemoteAgentHash?[..8]}...");

                        // Return success result - distribution succeeded
                        result.Success = true;
                        // This early return skips the stop check, the alert check and the cache
                        // write on this agent. The finally block still stamps ExecutionTime and
                        // CompletedAt.
                        result.OutputData["distribution_result"] = distributionResult;
                        result.OutputData["execution_mode"] = "remote_distributed";
                        result.OutputData["remote_agent"] = distributionResult.RemoteAgentHash;
                        return result;
                    }

                    // Distribution failed, fall back to local execution
                    LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] ⚠️ Distribution failed: {distributionResult.ErrorMessage}. Executing locally...");
                }

                // Checked only after the distribution attempt, so the stop signal applies to
                // remote runs and to local fallbacks, not to a successful hand-off.
                if (context.GetSharedData<bool>("shouldStop"))
                {
                    result.ErrorMessage = "Fragment stopped due to stop signal";
                    return result;
                }

                // Without the analysis from earlier in the job, the result stays a failure
                // carrying this message.
                var errorAnalysis = context.GetSharedData<Dictionary<string, object>>("error_analysis");
                if (errorAnalysis == null)
                {
                    result.ErrorMessage = "No error analysis result available for email alert";
                    return result;
                }

                // Check if we should send alert (errors were analyzed and alert is needed)
                var shouldSendAlert = errorAnalysis.GetValueOrDefault("should_send_alert", false);
                // Only a boxed bool true triggers an alert. A missing key yields the default
                // false, and a value of any other type, such as the string "true", also takes the
                // no-alert path.
                if (shouldSendAlert is not bool shouldSend || !shouldSend)
                {
                    LoggingHelper<IpEmailAlertFragment>.LogInformation("No alert needed - IP check was successful or alert conditions not met");
                    // No alert needed still counts as success, and the analysis is copied into the
                    // output so callers can see why nothing was sent.
                    result.Success = true;
                    result.OutputData["email_sent"] = false;
                    result.OutputData["reason"] = "No alert needed";
                    result.OutputData["error_analysis"] = errorAnalysis;
                    return result;
                }

                // Send email alert via SMTP
                var emailResult = await SendEmailAlertAsync(errorAnalysis, context);

                // Store email result in context and cache
                context.SetSharedData("email_result", emailResult);
                // The key depends only on the shard group, so a later run in the same group
                // overwrites this entry; it expires after 15 minutes.
                var cacheKey = $"ip_email_result_{context.ShardGroupId}";
                await context.CacheService.SetAsync(cacheKey, emailResult, TimeSpan.FromMinutes(15));

                // Success mirrors the email outcome, so a missing recipient, a missing SMTP
                // password or an SMTP error makes the whole fragment fail. If the cache write
                // above throws, this line is never reached and Success stays false even though the
                // email went out.
                result.Success = emailResult.Success;
                result.OutputData["email_result"] = emailResult;
                result.OutputData["email_sent"] = emailResult.Success;
                // Here "remote" means this agent received the fragment from another one, and
                // "local" means the originating agent fell back after distribution failed.
                result.OutputData["execution_mode"] = isRemoteExecution ? "remote" : "local";
                result.OutputData["cache_key"] = cacheKey;

                LoggingHelper<IpEmailAlertFragment>.LogInformation($"IP email alert fragment {FragmentId} completed. Email sent: {emailResult.Success}");

                if (isRemoteExecution)
                {
                    LoggingHelper<IpEmailAlertFragment>.LogInformation("[FRAGMENT 3] ✅ Remote execution completed - BaseDirectCommand will send response automatically");
                }

                LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] 📋 Final result: Success={result.Success}, Agent={context.AgentHash[..8]}..., ExecutionTime={result.ExecutionTime.TotalMilliseconds}ms");
            }
            catch (Exception ex)
            {
                // Exceptions from anywhere above, including the cache service, end up here and
                // leave Success false.
                LoggingHelper<IpEmailAlertFragment>.LogError($"Error in IP email alert fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on every exit path, including the returns inside the try block.
                result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
                result.CompletedAt = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Turns the analysis dictionary into a single send attempt and records timing, recipient,
        /// subject and attempt count in an EmailResult. It never throws, since the catch turns
        /// every failure into ErrorMessage.
        /// </summary>
        private async Task<EmailResult> SendEmailAlertAsync(Dictionary<string, object> errorAnalysis, FragmentContext context)
        {
            var emailResult = new EmailResult
            {
                StartTime = DateTime.UtcNow,
                Success = false
            };

            try
            {
                // Extract email parameters from error analysis
                var emailToSendTo = errorAnalysis.GetValueOrDefault("email_to_send_to", "").ToString() ?? "";
                var ipAddress = errorAnalysis.GetValueOrDefault("ip_address", "").ToString() ?? "";
                var errorSummary = errorAnalysis.GetValueOrDefault("error_summary", "").ToString() ?? "";
                var errorSeverity = errorAnalysis.GetValueOrDefault("error_severity", "").ToString() ?? "";
                // Kept as object because the stored value may be a double or an int;
                // CreateEmailBody resolves the type.
                var responseTimeMs = errorAnalysis.GetValueOrDefault("response_time_ms", 0.0);
                var checkMethod = errorAnalysis.GetValueOrDefault("check_method", "").ToString() ?? "";

                // Without a recipient nothing is sent and AttemptCount keeps its default, unlike
                // the paths below that record one attempt.
                if (string.IsNullOrEmpty(emailToSendTo))
                {
                    emailResult.ErrorMessage = "No email address provided";
                    return emailResult;
                }

                LoggingHelper<IpEmailAlertFragment>.LogInformation($"Preparing to send IP alert email to: {emailToSendTo}");

                // Create email subject and body
                var subject = $"IP Monitor Alert - {errorSeverity.ToUpper()} - {ipAddress}";
                // The error time passed here is the moment the email is built, not when the error
                // was detected. For example, severity "warning" gives "WARNING" in the subject
                // above.
                var body = CreateEmailBody(ipAddress, errorSummary, errorSeverity, responseTimeMs, checkMethod, DateTime.UtcNow);

                // Send email using SMTP directly with credentials from job parameters
                var success = await SendEmailAsync(emailToSendTo, subject, body, context);

                emailResult.Success = success;
                emailResult.ToAddress = emailToSendTo;
                emailResult.Subject = subject;
                // Always one, because there is no retry loop.
                emailResult.AttemptCount = 1;

                if (success)
                {
                    LoggingHelper<IpEmailAlertFragment>.LogInformation($"IP alert email sent successfully to: {emailToSendTo}");
                }
                else
                {
                    LoggingHelper<IpEmailAlertFragment>.LogError($"Failed to send IP alert email to: {emailToSendTo}");
                    // SendEmailAsync reports only true or false, so the specific SMTP error
                    // reaches the log but not this message.
                    emailResult.ErrorMessage = "SMTP send failed";
                }
            }
            catch (Exception ex)
            {
                emailResult.Success = false;
                emailResult.ErrorMessage = ex.Message;
                emailResult.AttemptCount = 1;
                LoggingHelper<IpEmailAlertFragment>.LogError($"IP email sending error: {ex.Message}");
            }
            finally
            {
                // Set on every exit, so EndTime minus StartTime covers the whole attempt,
                // including SMTP time.
                emailResult.EndTime = DateTime.UtcNow;
            }

            return emailResult;
        }

        /// <summary>
        /// Creates the email body for IP monitoring alerts
        /// </summary>
        private string CreateEmailBody(string ipAddress, string errorSummary, string severity, object responseTimeMs, string checkMethod, DateTime errorTime)
        {
            // Only double and int are recognised; a long, a decimal or any other type prints as 0.
            // The F0 format below rounds to whole milliseconds, so 123.6 shows as 124ms.
            var responseTimeValue = responseTimeMs switch
            {
                double d => d,
                int i => i,
                _ => 0.0
            };

            // This is a verbatim interpolated string, so its line breaks and indentation become
            // the email text and its lines must stay flush left. Severity and check method are
            // upper-cased for display only; GetRecommendedActions receives the original text.
            return $@"
IP Connectivity Monitoring Alert

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

⚠️  ALERT DETAILS
━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

IP Address: {ipAddress}
Status: CONNECTIVITY ERROR
Severity: {severity.ToUpper()}
Error: {errorSummary}
Check Method: {checkMethod.ToUpper()}
Response Time: {responseTimeValue:F0}ms
Error Time: {errorTime:yyyy-MM-dd HH:mm:ss} UTC

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

📋 RECOMMENDED ACTIONS

{GetRecommendedActions(severity, checkMethod, errorSummary)}

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

This alert was generated automatically by BRIBERIX Core IP Monitoring.
Agent: {Environment.MachineName}
Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
";
        }

        /// <summary>
        /// Gets recommended actions based on severity and check method
        /// </summary>
        private string GetRecommendedActions(string severity, string checkMethod, string errorSummary)
        {
            // Matching uses ToLower, so "Critical" and "CRITICAL" both pick the critical block.
            // Any other severity, including empty, gets the info block.
            var actions = severity.ToLower() switch
            {
                "critical" => @"
🔴 CRITICAL - Immediate action required:
   • Check if the target system is running
   • Verify network connectivity and routing
   • Check firewall rules and security groups
   • Contact network administrator immediately",

                "warning" => @"
🟡 WARNING - Action recommended:
   • Monitor for additional connectivity issues
   • Check network performance and latency
   • Review recent network changes
   • Consider network optimization if needed",

                _ => @"
🔵 INFO - Investigation suggested:
   • Verify IP address configuration
   • Check for temporary network issues
   • Monitor for pattern of failures
   • Review monitoring thresholds"
            };

            // Extra hints are added only for ping, tcp or both (in any case). Any other method
            // adds nothing, so the text ends after the severity block.
            var methodSpecific = checkMethod.ToLower() switch
            {
                "ping" => @"
   • Verify ICMP is not blocked by firewalls
   • Check if ping/ICMP is enabled on target
   • Test connectivity from different locations",

                "tcp" => @"
   • Verify the target port is open and listening
   • Check if the service is running on target port
   • Review firewall rules for the specific port",

                "both" => @"
   • Check both ICMP and TCP connectivity
   • Verify network layer and application layer access
   • Test individual methods to isolate the issue",

                _ => ""
            };

            // Each block begins with a line break, so the method hints continue on new lines under
            // the severity list.
            return actions + methodSpecific;
        }

        /// <summary>
        /// Sends email directly via SMTP with credentials from job parameters
        /// </summary>
        private async Task<bool> SendEmailAsync(string toAddress, string subject, string body, FragmentContext context)
        {
            // Returns false instead of throwing for every failure, so the caller learns only
            // whether sending worked.
            try
            {
                // Read SMTP configuration from job parameters (via context)
                var fromAddress = context.GetSharedData<string>("smtp_from_address", "alerts@ipmonitor.example");
                var fromDisplayName = context.GetSharedData<string>("smtp_from_display_name", "BRIBERIX Core IP Monitor");
                var smtpServer = context.GetSharedData<string>("smtp_server", "smtp.sendgrid.net");
                var smtpPort = context.GetSharedData<int>("smtp_port", 587);
                var smtpUsername = context.GetSharedData<string>("smtp_username", "apikey");
                var smtpPassword = context.GetSharedData<string>("smtp_password", "");
                var enableSsl = context.GetSharedData<bool>("smtp_enable_ssl", true);
                // Given in seconds. For example, the default 30 becomes 30000 when converted
                // below, since SmtpClient.Timeout is in milliseconds.
                var timeoutSeconds = context.GetSharedData<int>("smtp_timeout_seconds", 30);

                // The password is the only setting checked because it is the only one whose
                // default is empty; every other setting has a value to fall back on.
                if (string.IsNullOrEmpty(smtpPassword))
                {
                    LoggingHelper<IpEmailAlertFragment>.LogError("SMTP password not provided in job parameters");
                    return false;
                }

                LoggingHelper<IpEmailAlertFragment>.LogInformation($"Sending IP alert email via SMTP ({smtpServer}:{smtpPort}) to: {toAddress}");

                // Create SMTP client and mail message
                using var mail = new MailMessage();
                // MailAddress and To.Add throw FormatException on a malformed address, which the
                // general catch below turns into false.
                mail.From = new MailAddress(fromAddress, fromDisplayName);
                mail.To.Add(toAddress);
                mail.Subject = subject;
                mail.Body = body;
                // Plain text matches the body built by CreateEmailBody, which contains no markup.
                mail.IsBodyHtml = false;

                using var smtpClient = new SmtpClient(smtpServer, smtpPort);
                smtpClient.Credentials = new System.Net.NetworkCredential(smtpUsername, smtpPassword);
                smtpClient.EnableSsl = enableSsl;
                smtpClient.Timeout = timeoutSeconds * 1000; // Convert to milliseconds

                // Send email
                await smtpClient.SendMailAsync(mail);

                LoggingHelper<IpEmailAlertFragment>.LogInformation($"IP alert email sent successfully to: {toAddress}");
                return true;
            }
            catch (SmtpException smtpEx)
            {
                LoggingHelper<IpEmailAlertFragment>.LogError($"SMTP error sending IP alert email to {toAddress}: {smtpEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<IpEmailAlertFragment>.LogError($"General error sending IP alert email to {toAddress}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Attempts to distribute this fragment to a remote agent for execution
        /// </summary>
        private async Task<DistributionResult> TryDistributeToRemoteAgentAsync(FragmentContext context)
        {
            // Starts with Success false. Only a successful remote response sets it, so every other
            // exit reports failure with an ErrorMessage.
            var result = new DistributionResult();

            try
            {
                LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] 🔍 Looking for remote agents to distribute fragment {FragmentId}...");

                // Find available agents for fragment execution
                var availableAgents = await FragmentDistributionHelper.FindAgentsForFragmentAsync(this, context.CacheService, context.AgentHash);

                // An empty list is an ordinary failure rather than an exception, and it sends
                // ExecuteAsync to local execution.
                if (availableAgents.Count == 0)
                {
                    result.ErrorMessage = "No remote agents available for fragment distribution";
                    LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] ❌ No remote agents found in hive");
                    return result;
                }

                // Select the first available remote agent
                var targetAgent = availableAgents.First();

                // Only this first agent is tried. If it fails, no other agent in the list is
                // attempted, and the fragment runs locally instead.
                LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] 🎯 Selected remote agent {targetAgent[..8]}... for fragment distribution");

                // Send fragment to remote agent using SignalR BaseDirectCommand
                try
                {
                    // A connection is opened for each distribution and stopped after the reply is
                    // checked. The request sends the fragment and its context, serialized with
                    // type names and reference tracking so the receiver can rebuild the concrete
                    // types. It also names the target agent as Caller.
                    var agent = new AgentSignalRClient(
                        ApiHelper.ADMIN_API_KEY,
                        targetAgent);

                    // Send BaseDirectCommand to execute this fragment remotely
                    var messageRequest = new Dictionary<string, string>
                    {
                        ["Caller"] = targetAgent,
                        ["DirectCommandType"] = "BaseDirectCommand", // Always use BaseDirectCommand for fragments
                        ["FragmentId"] = FragmentId,
                        ["FragmentType"] = Type.ToString(),
                        ["ParentJobId"] = ParentJobId?.ToString() ?? "",
                        ["FragmentData"] = JsonConvert.SerializeObject(this, new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.All,
                            PreserveReferencesHandling = PreserveReferencesHandling.Objects
                        }),
                        ["ContextData"] = JsonConvert.SerializeObject(context, new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.All,
                            PreserveReferencesHandling = PreserveReferencesHandling.Objects
                        })
                    };

                    // Send command and wait for response (with timeout)
                    var responses = await agent.SendCommandAsync(targetAgent, messageRequest, 120000); // 2 minute timeout

                    // Only a remote FragmentResult with Success counts: a failed remote run falls back to local execution
                    if (responses != null && responses.Any(r => r.GetValueOrDefault("Success") is true))
                    {
                        // The hash recorded here is what ExecuteAsync stores in OutputData as
                        // remote_agent.
                        result.Success = true;
                        result.RemoteAgentHash = targetAgent;

                        LoggingHelper<IpEmailAlertFragment>.LogInformation($"[FRAGMENT 3] ✅ Successfully sent command to remote agent {targetAgent[..8]}... - received {responses.Count} response(s)");
                    }
                    else
                    {
                        // No successful result - the agent didn't answer, or its fragment failed there
                        result.ErrorMessage = $"No successful result received from agent {targetAgent}";
                        LoggingHelper<IpEmailAlertFragment>.LogWarning($"[FRAGMENT 3] ❌ No successful result received from remote agent {targetAgent[..8]}...");
                    }

                    // Clean up connection
                    try
                    {
                        // Runs whether or not a successful response arrived; a failure to stop is
                        // only logged and does not change the result.
                        await agent.StopConnectionAsync();
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<IpEmailAlertFragment>.LogWarning($"Error stopping SignalR connection: {ex.Message}");
                    }
                }
                catch (Exception agentEx)
                {
                    // A send error is reported as a failed distribution, so ExecuteAsync falls
                    // back to local execution instead of failing.
                    result.ErrorMessage = $"Failed to send command to agent {targetAgent}: {agentEx.Message}";
                    LoggingHelper<IpEmailAlertFragment>.LogError($"[FRAGMENT 3] ❌ Error sending command to remote agent {targetAgent[..8]}...: {agentEx.Message}");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Covers failures outside the send, such as the agent lookup, with the same
                // fallback to local execution.
                result.ErrorMessage = $"Distribution error: {ex.Message}";
                LoggingHelper<IpEmailAlertFragment>.LogError($"[FRAGMENT 3] ❌ Error during fragment distribution: {ex.Message}");
                return result;
            }
        }
    }
}
