/*
 * Sends a plain-text alert email when an earlier error analysis, kept in the shared fragment
 * context, asks for one, as one step of a distributed job. ExecuteAsync first checks whether it
 * runs on the agent that started the job. There it tries to hand itself to another agent over
 * SignalR and returns as soon as that agent reports success; otherwise it falls through to local
 * work. The local path honors the stop flag, reads the "error_analysis" dictionary and builds the
 * subject and body. It sends through SmtpClient with settings read from shared data, then stores
 * the resulting EmailResult in shared data and in the cache.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Agent.Runtime.Commands;
using BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments.Models;
using BRIBERIX.Core.Helper.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Email Alert Fragment for distributed GENERAL jobs
    /// Sends email notifications when URL monitoring detects errors
    /// Phase 4 implementation: Email sending on hive agent using SendGrid SMTP
    /// </summary>
    public class EmailAlertFragment : BaseFragmentCommand
    {
        /// <summary>
        /// A new GUID is formatted with "N" (32 hex digits, no hyphens) when each instance is
        /// created, so every fragment object gets its own id that stays fixed for its lifetime.
        /// </summary>
        public override string FragmentId { get; } = $"email_alert_{Guid.NewGuid():N}";

        /// <summary>
        /// Email alert should run on appropriate agents
        /// </summary>
        public override FragmentType Type => FragmentType.MonitoringFragment;

        /// <summary>
        /// Validate this fragment can execute for email alerts
        /// </summary>
        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Substring(0, 8) expects the agent hash to be at least eight characters long.
            LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] CanExecuteAsync: true (Agent: {context.AgentHash.Substring(0, 8)}...)");
            // Always reports true; Task.FromResult only wraps the value to fit the async
            // signature.
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Email alert can execute on any agent
        /// </summary>
        public override bool CanExecuteOnAgent(string agentHash)
        {
            // Email alerts can be sent from any agent
            return true;
        }

        /// <summary>
        /// Execute email alert fragment
        /// Phase 4: SendGrid SMTP implementation
        /// </summary>
        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Taken before any work so that the finally block can measure the whole run, early
            // returns included.
            var fragmentStartTime = DateTime.UtcNow;
            // Starts as a failure; each successful path sets Success explicitly, so an exception
            // or an early error return leaves it false.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                // The agent that started the job is read from shared data; it is compared with the
                // agent running now to decide the mode.
                var originalAgentHash = context.GetSharedData<string>("original_agent_hash", "");
                // True when the current agent is not the recorded original agent, meaning this
                // instance was sent here by TryDistributeToRemoteAgentAsync.
                var isRemoteExecution = context.AgentHash != originalAgentHash;
                // Math.Min keeps the substring within bounds when the recorded hash is shorter
                // than eight characters.
                LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] Starting email alert fragment {FragmentId} on agent {context.AgentHash} (Original: {originalAgentHash.Substring(0, Math.Min(8, originalAgentHash.Length))}...)");

                // Log execution location for proof of distribution
                if (isRemoteExecution)
                {
                    LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] 🚀 SUCCESSFULLY executing on REMOTE agent {context.AgentHash.Substring(0, 8)}... (this proves fragment distribution works!)");
                    LoggingHelper<EmailAlertFragment>.LogInformation("[FRAGMENT 3] 📤 Remote execution completed - BaseDirectCommand will send response automatically");
                    // Continue with normal remote execution logic below
                }
                else
                {
                    // SIMPLIFIED: Direct remote detection and distribution
                    LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] 📡 Attempting to distribute to REMOTE agent via BaseDirectCommand...");

                    // Only the originating agent tries to distribute, so a fragment that already
                    // arrived remotely never forwards itself again.
                    var distributionResult = await TryDistributeToRemoteAgentAsync(context);
                    if (distributionResult.Success)
                    {
                        LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] ✅ Successfully distributed to remote agent {distributionResult.RemoteAgentHash?.Substring(0, 8)}...");
                        // On a successful handoff this agent sends nothing itself; the remote
                        // agent's run stands in for the email step.
                        result.Success = true;
                        result.OutputData["distribution_result"] = distributionResult;
                        result.OutputData["execution_mode"] = "remote_distributed";
                        result.OutputData["remote_agent"] = distributionResult.RemoteAgentHash;
                        return result;
                    }
                    else
                    {
                        // Any distribution failure, including no remote agents, an exception or no
                        // successful response, leads to the same local path below.
                        LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] ⚠️ Distribution failed: {distributionResult.ErrorMessage}. Executing locally...");
                        // Fall through to local execution
                    }
                }

                // Check if we should stop
                if (context.GetSharedData<bool>("shouldStop", false))
                {
                    // Success stays false, so a stop is reported as an unsuccessful fragment.
                    result.ErrorMessage = "Fragment stopped due to stop signal";
                    return result;
                }

                // Get the error analysis from previous fragments
                var errorAnalysis = context.GetSharedData<Dictionary<string, object>>("error_analysis", null);
                // A missing analysis is treated as an error rather than as "no alert needed".
                if (errorAnalysis == null)
                {
                    result.ErrorMessage = "No error analysis result available for email alert";
                    return result;
                }

                // Check if alert should be sent
                var shouldSendAlert = errorAnalysis.GetValueOrDefault("should_send_alert", false);
                // The stored value is an object, so an alert is sent only when it is a boxed bool
                // that is true; a missing key, a string "true" or any other type all mean no
                // alert.
                if (shouldSendAlert is not bool || !(bool)shouldSendAlert)
                {
                    LoggingHelper<EmailAlertFragment>.LogInformation("No alert needed - URL check was successful or alert conditions not met");
                    // Skipping the alert still counts as a successful fragment, with email_sent
                    // false and the analysis echoed for later fragments.
                    result.Success = true;
                    result.OutputData["email_sent"] = false;
                    result.OutputData["reason"] = "No alert needed";
                    result.OutputData["error_analysis"] = errorAnalysis;
                    return result;
                }

                // Send email alert
                var emailResult = await SendEmailAlertAsync(errorAnalysis, context);

                // Store email result in shared data
                context.SetSharedData("email_result", emailResult);

                // The key carries the shard group id, for example group 42 gives
                // "email_result_42"; the entry is kept for 15 minutes.
                var cacheKey = $"email_result_{context.ShardGroupId}";
                await context.CacheService.SetAsync(cacheKey, emailResult, TimeSpan.FromMinutes(15));

                // The fragment's success follows the email outcome, so an SMTP failure makes the
                // whole fragment fail.
                result.Success = emailResult.Success;
                result.OutputData["email_result"] = emailResult;
                result.OutputData["email_sent"] = emailResult.Success;
                result.OutputData["execution_mode"] = isRemoteExecution ? "remote" : "local";
                result.OutputData["cache_key"] = cacheKey;

                LoggingHelper<EmailAlertFragment>.LogInformation($"Email alert fragment {FragmentId} completed. Email sent: {emailResult.Success}");

                // For remote execution, log explicit completion
                if (isRemoteExecution)
                {
                    LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] ✅ Remote execution completed - BaseDirectCommand will send response automatically");
                }

                // Log final result prominently
                LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] 📋 Final result: Success={result.Success}, Agent={context.AgentHash.Substring(0, 8)}..., ExecutionTime={result.ExecutionTime.TotalMilliseconds}ms");
            }
            catch (Exception ex)
            {
                LoggingHelper<EmailAlertFragment>.LogError($"Error in email alert fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so ExecutionTime and
                // CompletedAt are always filled.
                result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
                result.CompletedAt = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Send email alert using SendGrid SMTP
        /// </summary>
        private async Task<EmailResult> SendEmailAlertAsync(Dictionary<string, object> errorAnalysis, FragmentContext context)
        {
            // StartTime is taken here and EndTime in the finally block, which gives
            // EmailResult.Duration its span.
            var emailResult = new EmailResult
            {
                StartTime = DateTime.UtcNow,
                Success = false
            };

            try
            {
                // Extract alert details
                var emailToSendTo = errorAnalysis.GetValueOrDefault("email_to_send_to", "").ToString();
                var url = errorAnalysis.GetValueOrDefault("url", "").ToString();
                var errorSummary = errorAnalysis.GetValueOrDefault("error_summary", "").ToString();
                var errorSeverity = errorAnalysis.GetValueOrDefault("error_severity", "").ToString();
                // Left as an object on purpose: CreateEmailBody accepts a double or an int and
                // turns any other type into 0.
                var responseTimeMs = errorAnalysis.GetValueOrDefault("response_time_ms", 0d);

                // Without a recipient no SMTP connection is opened and AttemptCount stays 0.
                if (string.IsNullOrEmpty(emailToSendTo))
                {
                    emailResult.ErrorMessage = "No email address provided";
                    return emailResult;
                }

                LoggingHelper<EmailAlertFragment>.LogInformation($"Preparing to send email alert to: {emailToSendTo}");

                // Create email content
                var subject = $"URL Monitor Alert - {errorSeverity.ToUpper()} - {url}";
                // The time passed in is the moment the email is built, not when the original error
                // happened.
                var body = CreateEmailBody(url, errorSummary, errorSeverity, responseTimeMs, DateTime.UtcNow);

                // Send email via SendGrid SMTP
                var success = await SendEmailAsync(emailToSendTo, subject, body, context);

                emailResult.Success = success;
                emailResult.ToAddress = emailToSendTo;
                emailResult.Subject = subject;
                // Exactly one send is attempted; there is no retry loop.
                emailResult.AttemptCount = 1;

                if (success)
                {
                    LoggingHelper<EmailAlertFragment>.LogInformation($"Email alert sent successfully to: {emailToSendTo}");
                }
                else
                {
                    LoggingHelper<EmailAlertFragment>.LogError($"Failed to send email alert to: {emailToSendTo}");
                    // SendEmailAsync catches its own exceptions and returns false, so this generic
                    // message is the usual record of an SMTP failure.
                    emailResult.ErrorMessage = "SMTP send failed";
                }
            }
            catch (Exception ex)
            {
                emailResult.Success = false;
                emailResult.ErrorMessage = ex.Message;
                emailResult.AttemptCount = 1;

                LoggingHelper<EmailAlertFragment>.LogError($"Email sending error: {ex.Message}");
            }
            finally
            {
                emailResult.EndTime = DateTime.UtcNow;
            }

            return emailResult;
        }

        /// <summary>
        /// Create email content
        /// </summary>
        private string CreateEmailBody(string url, string errorSummary, string severity, object responseTimeMs, DateTime errorTime)
        {
            // Normalizes the boxed value: an int of 250 becomes 250.0, while a long, a float or a
            // string all fall to 0.
            var responseTime = responseTimeMs switch
            {
                double d => d,
                int i => i,
                _ => 0
            };

            // The verbatim string keeps its line breaks as written; F0 rounds the response time,
            // so 1234.6 shows as "1235ms", and both timestamps are printed in UTC.
            return $@"
URL Monitoring Alert

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

⚠️  ALERT DETAILS
━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

URL: {url}
Status: ERROR
Severity: {severity.ToUpper()}
Error: {errorSummary}
Response Time: {responseTime:F0}ms
Error Time: {errorTime:yyyy-MM-dd HH:mm:ss} UTC

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

📋 RECOMMENDED ACTIONS

{GetRecommendedActions(severity, errorSummary)}

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

This alert was generated automatically by BRIBERIX Core URL Monitoring.
Agent: {System.Environment.MachineName}
Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
";
        }

        /// <summary>
        /// Get recommended actions based on error severity
        /// </summary>
        private string GetRecommendedActions(string severity, string errorSummary)
        {
            // Matching ignores case through ToLower, so "Critical" and "CRITICAL" pick the
            // critical text, and any other value, empty included, gets the info text.
            return severity.ToLower() switch
            {
                "critical" => @"
🔴 CRITICAL - Immediate action required:
   • Check if the service is running
   • Verify network connectivity
   • Review server logs for errors
   • Contact system administrator immediately",
                "warning" => @"
🟡 WARNING - Action recommended:
   • Monitor the URL for additional failures
   • Check server capacity and performance
   • Review recent changes or deployments
   • Consider scaling resources if needed",
                _ => @"
🔵 INFO - Investigation suggested:
   • Verify URL configuration
   • Check for temporary network issues
   • Monitor for pattern of failures
   • Review monitoring thresholds"
            };
        }

        /// <summary>
        /// Send email via SendGrid SMTP
        /// </summary>
        private async Task<bool> SendEmailAsync(string toAddress, string subject, string body, FragmentContext context)
        {
            // Every failure becomes a false return value with a logged message, so callers never
            // see exceptions from sending.
            try
            {
                // Get SMTP configuration from job parameters or use defaults
                var fromAddress = context.GetSharedData<string>("smtp_from_address", "info@mailer.example");
                // Each SMTP setting comes from shared data, and the given default is used when the
                // key is absent.
                var fromDisplayName = context.GetSharedData<string>("smtp_from_display_name", "BRIBERIX Core URL Monitor");
                var smtpServer = context.GetSharedData<string>("smtp_server", "smtp.sendgrid.net");
                var smtpPort = context.GetSharedData<int>("smtp_port", 587);
                var smtpUsername = context.GetSharedData<string>("smtp_username", "apikey");
                var smtpPassword = context.GetSharedData<string>("smtp_password", "");
                var enableSsl = context.GetSharedData<bool>("smtp_enable_ssl", true);
                var timeoutSeconds = context.GetSharedData<int>("smtp_timeout_seconds", 30);

                // Sending is refused before any connection is made when no password is configured.
                if (string.IsNullOrEmpty(smtpPassword))
                {
                    LoggingHelper<EmailAlertFragment>.LogError("SMTP password not provided in job parameters");
                    return false;
                }

                LoggingHelper<EmailAlertFragment>.LogInformation($"Sending email via SMTP ({smtpServer}:{smtpPort}) to: {toAddress}");

                // The using declarations dispose the message and the client when the method ends,
                // after the await has finished.
                using var mail = new MailMessage()
                {
                    From = new MailAddress(fromAddress, fromDisplayName),
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = false
                };

                // Add takes a single address string here; invalid input throws and the general
                // catch returns false.
                mail.To.Add(toAddress);

                // SmtpClient.Timeout is in milliseconds, so the default of 30 seconds becomes
                // 30000.
                using var smtpClient = new SmtpClient(smtpServer, smtpPort)
                {
                    Credentials = new NetworkCredential(smtpUsername, smtpPassword),
                    EnableSsl = enableSsl,
                    Timeout = timeoutSeconds * 1000
                };

                // Only a send that finishes without throwing counts as success.
                await smtpClient.SendMailAsync(mail);

                LoggingHelper<EmailAlertFragment>.LogInformation($"Email sent successfully to: {toAddress}");
                return true;
            }
            catch (SmtpException smtpEx)
            {
                // SmtpException is caught before the general handler so server-side failures are
                // logged with a distinct prefix.
                LoggingHelper<EmailAlertFragment>.LogError($"SMTP error sending email to {toAddress}: {smtpEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<EmailAlertFragment>.LogError($"General error sending email to {toAddress}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Simplified method to attempt remote agent distribution
        /// Uses existing FragmentDistributionHelper but with direct success/failure return
        /// </summary>
        private async Task<DistributionResult> TryDistributeToRemoteAgentAsync(FragmentContext context)
        {
            // Starts unsuccessful; only a successful remote response sets Success and
            // RemoteAgentHash.
            var result = new DistributionResult();

            try
            {
                LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] 🔍 Looking for remote agents to distribute fragment {FragmentId}...");

                // Find available agents (excluding current agent)
                var availableAgents = await FragmentDistributionHelper.FindAgentsForFragmentAsync(this, context.CacheService, context.AgentHash);

                // An empty list ends the attempt without opening any connection.
                if (!availableAgents.Any())
                {
                    result.ErrorMessage = "No remote agents available for fragment distribution";
                    LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] ❌ No remote agents found in hive");
                    return result;
                }

                // Select first available agent (simple selection for now)
                var targetAgent = availableAgents.First();
                LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] 🎯 Selected remote agent {targetAgent.Substring(0, 8)}... for fragment distribution");

                // Send command using direct SignalR
                try
                {
                    // A new client is created for each attempt, aimed at the chosen agent and
                    // authenticated with the admin API key from ApiHelper.
                    var signalRClient = new BRIBERIX.Core.Device.Subscription.AgentSignalRClient(BRIBERIX.Core.Helper.Api.ApiHelper.ADMIN_API_KEY, targetAgent);
                    
                    // Create command message for remote execution (now as direct command)
                    var messageRequest = new Dictionary<string, string>
                    {
                        ["Caller"] = targetAgent, // Send to specific agent
                        ["DirectCommandType"] = "BaseDirectCommand", // Use correct command type for direct commands
                        ["FragmentId"] = FragmentId,
                        ["FragmentType"] = Type.ToString(),
                        ["ParentJobId"] = ParentJobId?.ToString() ?? "",
                        ["FragmentData"] = Newtonsoft.Json.JsonConvert.SerializeObject(this, new Newtonsoft.Json.JsonSerializerSettings
                        {
                            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.All,
                            PreserveReferencesHandling = Newtonsoft.Json.PreserveReferencesHandling.Objects
                        }),
                        ["ContextData"] = Newtonsoft.Json.JsonConvert.SerializeObject(context, new Newtonsoft.Json.JsonSerializerSettings
                        {
                            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                            PreserveReferencesHandling = Newtonsoft.Json.PreserveReferencesHandling.Objects
                        })
                    };

                    var responses = await signalRClient.SendCommandAsync(targetAgent, messageRequest, 120000);
                    
                    // Only a remote FragmentResult with Success counts: a failed remote run falls back to local execution
                    if (responses != null && responses.Any(r => r.GetValueOrDefault("Success") is true))
                    {
                        result.Success = true;
                        result.RemoteAgentHash = targetAgent;
                        LoggingHelper<EmailAlertFragment>.LogInformation($"[FRAGMENT 3] ✅ Successfully sent command to remote agent {targetAgent.Substring(0, 8)}... - received {responses.Count} response(s)");
                    }
                    else
                    {
                        // A null response, an empty list or responses without a true Success all
                        // end up here and make the caller run the step locally.
                        result.ErrorMessage = "No successful result received from agent " + targetAgent;
                        LoggingHelper<EmailAlertFragment>.LogWarning($"[FRAGMENT 3] ❌ No successful result received from remote agent {targetAgent.Substring(0, 8)}...");
                    }

                    try
                    {
                        // Closing errors are only logged, so they cannot change a result that has
                        // already been decided.
                        await signalRClient.StopConnectionAsync();
                    }
                    catch (Exception stopEx)
                    {
                        LoggingHelper<EmailAlertFragment>.LogWarning($"Error stopping SignalR connection: {stopEx.Message}");
                    }
                }
                catch (Exception agentEx)
                {
                    // Covers client creation, serialization and send failures; the result keeps
                    // Success false.
                    result.ErrorMessage = $"Failed to send command to agent {targetAgent}: {agentEx.Message}";
                    LoggingHelper<EmailAlertFragment>.LogError($"[FRAGMENT 3] ❌ Error sending command to remote agent {targetAgent.Substring(0, 8)}...: {agentEx.Message}");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Catches failures from agent lookup itself, so the caller always gets a
                // DistributionResult instead of an exception.
                result.ErrorMessage = $"Distribution error: {ex.Message}";
                LoggingHelper<EmailAlertFragment>.LogError($"[FRAGMENT 3] ❌ Error during fragment distribution: {ex.Message}");
                return result;
            }
        }
    }

    /// <summary>
    /// Email sending result
    /// </summary>
    public class EmailResult
    {
        public bool Success { get; set; }
        public string ToAddress { get; set; } = "";
        public string Subject { get; set; } = "";
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Computed on each read from the two timestamps; SendEmailAlertAsync sets EndTime in its
        /// finally block, so the value is filled for every returned result.
        /// </summary>
        public TimeSpan Duration => EndTime - StartTime;
        /// <summary>
        /// Stays 0 when no send is attempted, for example when no recipient is given, and is 1 once
        /// a send has been tried.
        /// </summary>
        public int AttemptCount { get; set; }
        public string ErrorMessage { get; set; } = "";
    }
}
