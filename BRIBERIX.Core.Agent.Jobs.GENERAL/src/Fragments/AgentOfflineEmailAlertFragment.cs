/*
 * Sends one plain-text SMTP alert about the agents that an earlier step stored in the shared
 * context under offline_agents, leaving out agents that were alerted on recently. ExecuteAsync
 * reads that list, the optional agent_analysis summary and the job settings from shared data. It
 * returns early with a reason when there is nothing to send, alerts are switched off or no
 * recipient is set; otherwise it calls SendOfflineAgentEmailAsync. That method filters the list
 * against per-agent cache timestamps, builds the subject and body, and sends through
 * SendEmailAsync. Only after a successful send does it write fresh timestamps, so later runs skip
 * those agents until the throttle rules let them through again.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Fragment that sends email alerts for agents that have been offline
    /// </summary>
    public class AgentOfflineEmailAlertFragment : BaseFragmentCommand
    {
        /// <summary>
        /// A new Guid per instance, formatted without hyphens, gives each instance its own id, so
        /// log lines and results from two instances can be told apart.
        /// </summary>
        public override string FragmentId { get; } = $"agent_offline_email_alert_{Guid.NewGuid():N}";

        public override FragmentType Type => FragmentType.Reporting;

        /// <summary>
        /// Execute the email alert fragment
        /// </summary>
        /// <param name="context">Fragment context</param>
        /// <returns>Fragment execution result</returns>
        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // Success starts false, so the cancellation exit, the missing-data exit and the catch
            // block all report failure without setting it. Only the three skip paths and the send
            // outcome change it.
            var result = new FragmentResult
            {
                FragmentId = this.FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Starting fragment {this.FragmentId} - Checking for offline agent email alerts");

                // Check for cancellation
                if (context.CancellationToken.IsCancellationRequested)
                {
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Get offline agents from previous fragment
                var offlineAgents = context.GetSharedData<List<AgentConfigurationModel>>("offline_agents", null);
                // A null list means no list was stored, which counts as a failure. An empty list
                // is handled below as a successful run with nothing to send.
                if (offlineAgents == null)
                {
                    result.ErrorMessage = "No offline agents data available from previous fragment";
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogError($"Fragment {this.FragmentId} - No offline agents data found in shared context");
                    return result;
                }

                // The summary is optional. When it is null, the body shows 0 for the total and
                // online counts.
                var analysisSummary = context.GetSharedData<Dictionary<string, object>>("agent_analysis", null);

                // Get parameters from job configuration (not from previous fragment)
                var sendAlertWhenError = context.GetSharedData<bool>("send_alert_when_error", true);
                // When a setting is missing, alerts default to on and the recipient defaults to
                // empty. The recipient check below turns an empty recipient into a skip rather
                // than a failure.
                var emailToSendTo = context.GetSharedData<string>("email_to_send_alert_to", "");

                // Check if we should send alerts
                if (offlineAgents.Count == 0)
                {
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation("No offline agents found - no alert needed");
                    result.Success = true;
                    result.OutputData["email_sent"] = false;
                    result.OutputData["reason"] = "No offline agents";
                    result.OutputData["offline_agents_count"] = 0;
                    return result;
                }

                if (!sendAlertWhenError)
                {
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Alert disabled - {offlineAgents.Count} offline agents but send_alert_when_error is false");
                    result.Success = true;
                    result.OutputData["email_sent"] = false;
                    result.OutputData["reason"] = "Alerts disabled";
                    result.OutputData["offline_agents_count"] = offlineAgents.Count;
                    return result;
                }

                // This check comes after the empty-list and alerts-off checks, so its warning is
                // logged only when there really were agents to report and alerts were wanted.
                if (string.IsNullOrEmpty(emailToSendTo))
                {
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogWarning($"No email address provided - {offlineAgents.Count} offline agents but no recipient");
                    result.Success = true;
                    result.OutputData["email_sent"] = false;
                    result.OutputData["reason"] = "No email address provided";
                    result.OutputData["offline_agents_count"] = offlineAgents.Count;
                    return result;
                }

                LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Sending email alert for {offlineAgents.Count} offline agents to: {emailToSendTo}");

                // Send email alert
                var emailResult = await SendOfflineAgentEmailAsync(offlineAgents, analysisSummary, emailToSendTo, context);

                // Store email result in context
                context.SetSharedData("email_result", emailResult);

                // Set execution results
                result.Success = emailResult.Success;
                // A throttled run, where every agent was alerted on recently, also returns Success
                // true. So email_sent is true here as well, and AttemptCount 0 in the stored
                // EmailResult is what shows that no mail went out.
                result.OutputData["email_result"] = emailResult;
                result.OutputData["email_sent"] = emailResult.Success;
                result.OutputData["offline_agents_count"] = offlineAgents.Count;
                result.OutputData["email_to"] = emailToSendTo;

                if (emailResult.Success)
                {
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Fragment {this.FragmentId} completed successfully - Email sent to {emailToSendTo} for {offlineAgents.Count} offline agents");
                }
                else
                {
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogError($"Fragment {this.FragmentId} completed with email failure: {emailResult.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                // Any exception leaves Success false and copies the message into ErrorMessage.
                // OutputData entries written before the throw stay in place.
                LoggingHelper<AgentOfflineEmailAlertFragment>.LogError($"Error in fragment {this.FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Check if this fragment can execute
        /// </summary>
        /// <param name="context">Fragment context</param>
        /// <returns>True if can execute</returns>
        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // Returns true after a one-millisecond delay, so the fragment sets no precondition of
            // its own on the context.
            await Task.Delay(1);
            return true;
        }

        /// <summary>
        /// Check if this fragment can execute on the specified agent
        /// </summary>
        /// <param name="agentHash">Agent hash</param>
        /// <returns>True if can execute on this agent</returns>
        public override bool CanExecuteOnAgent(string agentHash)
        {
            // Returns true for every agent hash, including null or empty ones.
            return true;
        }

        /// <summary>
        /// Send email alert for offline agents
        /// </summary>
        /// <param name="offlineAgents">List of offline agents</param>
        /// <param name="analysisSummary">Analysis summary</param>
        /// <param name="emailToSendTo">Email address to send to</param>
        /// <param name="context">Fragment context</param>
        /// <returns>Email result</returns>
        private async Task<EmailResult> SendOfflineAgentEmailAsync(
            List<AgentConfigurationModel> offlineAgents,
            Dictionary<string, object> analysisSummary,
            string emailToSendTo,
            FragmentContext context)
        {
            // StartTime and EndTime, both in UTC, bracket the whole attempt, including filtering
            // and cache writes. The finally block sets EndTime on every path, the throttled early
            // return included.
            var emailResult = new EmailResult
            {
                StartTime = DateTime.UtcNow,
                Success = false
            };

            try
            {
                LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Preparing to send offline agent email alert to: {emailToSendTo}");

                // Filter out agents that have already been notified recently
                var agentsToNotify = await FilterAgentsForNotification(offlineAgents, context);

                // When every agent is throttled, no mail is sent. The result is still a success,
                // with AttemptCount 0 and an ErrorMessage explaining the throttle.
                if (agentsToNotify.Count == 0)
                {
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"All {offlineAgents.Count} offline agents have already been notified recently - skipping email to prevent spam");

                    emailResult.Success = true;
                    emailResult.ToAddress = emailToSendTo;
                    emailResult.Subject = "No new notifications (throttled)";
                    emailResult.AttemptCount = 0;
                    emailResult.ErrorMessage = "All agents already notified - throttled";

                    return emailResult;
                }

                LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Notification throttling: {agentsToNotify.Count} of {offlineAgents.Count} agents need notification (others already notified)");

                // The subject counts only the agents being notified, not all offline agents. The
                // trailing s is dropped only for exactly one: 1 gives "1 Agent Offline", 3 gives
                // "3 Agents Offline".
                var subject = $"Agent Monitor Alert - {agentsToNotify.Count} Agent{(agentsToNotify.Count == 1 ? "" : "s")} Offline";
                // The body lists only the agents to notify but also receives the full offline
                // count, so it can state how many agents were held back.
                var body = CreateOfflineAgentEmailBody(agentsToNotify, analysisSummary, offlineAgents.Count);

                // SendEmailAsync catches its own errors and returns false. Exceptions that reach
                // the catch below therefore come from filtering, building the body or marking
                // agents.
                var success = await SendEmailAsync(emailToSendTo, subject, body, context);

                // Fill email result
                emailResult.Success = success;
                emailResult.ToAddress = emailToSendTo;
                emailResult.Subject = subject;
                emailResult.AttemptCount = 1;

                // Agents are marked only after a successful send. A failed send leaves their cache
                // entries untouched, so the next run selects them again.
                if (success)
                {
                    // Mark agents as notified
                    await MarkAgentsAsNotified(agentsToNotify, context);

                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Offline agent email alert sent successfully to: {emailToSendTo} for {agentsToNotify.Count} agents");
                }
                else
                {
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogError($"Failed to send offline agent email alert to: {emailToSendTo}");
                    emailResult.ErrorMessage = "SMTP send failed";
                }
            }
            catch (Exception ex)
            {
                emailResult.Success = false;
                emailResult.ErrorMessage = ex.Message;
                emailResult.AttemptCount = 1;
                LoggingHelper<AgentOfflineEmailAlertFragment>.LogError($"Email sending error: {ex.Message}");
            }
            finally
            {
                emailResult.EndTime = DateTime.UtcNow;
            }

            return emailResult;
        }

        /// <summary>
        /// Filter offline agents to only include those that need notification (not recently notified)
        /// </summary>
        /// <param name="offlineAgents">All offline agents</param>
        /// <param name="context">Fragment context for cache access</param>
        /// <returns>Filtered list of agents that need notification</returns>
        private async Task<List<AgentConfigurationModel>> FilterAgentsForNotification(List<AgentConfigurationModel> offlineAgents, FragmentContext context)
        {
            // Each agent is judged on its own cache entry, keyed by hash. The returned list keeps
            // the input order.
            var agentsToNotify = new List<AgentConfigurationModel>();
            var now = DateTime.UtcNow;

            foreach (var agent in offlineAgents)
            {
                // This key format must match the one MarkAgentsAsNotified writes; otherwise the
                // lookup never finds an entry and every agent is alerted on each run.
                var notificationKey = $"agent_offline_notification_{agent.Hash}";

                try
                {
                    // Check if we've already notified about this agent recently
                    var lastNotificationTime = context.CacheService.Get<DateTime?>(notificationKey);

                    // No entry means the agent was never marked, or its four-hour cache entry has
                    // expired.
                    if (lastNotificationTime == null)
                    {
                        // No previous notification - include this agent
                        agentsToNotify.Add(agent);
                        LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Agent {agent.Hash.Substring(0, 8)}... - First offline notification needed");
                    }
                    else
                    {
                        // Check how long ago we notified
                        var timeSinceLastNotification = now - lastNotificationTime.Value;

                        // Re-notify after 2 hours if still offline, or if the agent restarted and went offline again
                        if (timeSinceLastNotification.TotalHours >= 2)
                        {
                            // Been more than 2 hours - re-notify
                            agentsToNotify.Add(agent);
                            // Example: an agent marked at 08:00 and checked at 10:00 gives 2.0
                            // hours, which meets the limit. Checked at 09:45, the 1.75 hours falls
                            // short, and only the restart test below can include it.
                            LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Agent {agent.Hash.Substring(0, 8)}... - Re-notification needed (last notified {timeSinceLastNotification.TotalHours:F1} hours ago)");
                        }
                        else if (agent.LastStart > lastNotificationTime.Value)
                        {
                            // Agent restarted and went offline again since last notification
                            agentsToNotify.Add(agent);
                            // LastStart is compared directly with the stored UTC timestamp, with
                            // no zone conversion. This branch is reached only within two hours of
                            // the last mark.
                            LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Agent {agent.Hash.Substring(0, 8)}... - New offline period detected (agent restarted after last notification)");
                        }
                        else
                        {
                            // Already notified about this offline period - skip
                            LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Agent {agent.Hash.Substring(0, 8)}... - Already notified {timeSinceLastNotification.TotalMinutes:F0} minutes ago, skipping to prevent spam");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If we can't check cache, err on the side of caution and notify
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogWarning($"Error checking notification status for agent {agent.Hash}: {ex.Message} - including in notification");
                    // If reading the cache fails, the agent is included, so such an error produces
                    // an extra alert rather than a missed one.
                    agentsToNotify.Add(agent);
                }
            }

            return agentsToNotify;
        }
        /// <summary>
        /// Writes the current UTC time under each agent's key with a four-hour lifetime, twice the
        /// two-hour re-notify limit. The entry is therefore still present when the elapsed-time
        /// test runs, and once it expires the agent is treated as never notified.
        /// </summary>
        private async Task MarkAgentsAsNotified(List<AgentConfigurationModel> agents, FragmentContext context)
        {
            // All agents in the batch share one timestamp, so their two-hour windows start
            // together.
            var now = DateTime.UtcNow;

            foreach (var agent in agents)
            {
                // Each agent's write is caught separately, so one failed write does not stop the
                // others. An agent whose write fails has no fresh entry and can be selected again
                // on the next run.
                try
                {
                    var notificationKey = $"agent_offline_notification_{agent.Hash}";

                    // Cache for 4 hours to track the notification
                    context.CacheService.Set(notificationKey, now, TimeSpan.FromHours(4));

                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Marked agent {agent.Hash.Substring(0, 8)}... as notified at {now:yyyy-MM-dd HH:mm:ss} UTC");
                }
                catch (Exception ex)
                {
                    // Don't let cache failures stop the notification process
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogWarning($"Error marking agent {agent.Hash} as notified: {ex.Message}");
                }
            }

            await Task.Delay(1); // Just to make it async
        }

        /// <summary>
        /// Create the plain text email body for offline agent alerts
        /// </summary>
        /// <param name="offlineAgents">List of offline agents</param>
        /// <param name="analysisSummary">Analysis summary</param>
        /// <param name="totalOfflineAgents">Total offline agents found (before filtering)</param>
        /// <returns>Email body</returns>
        private string CreateOfflineAgentEmailBody(List<AgentConfigurationModel> offlineAgents, Dictionary<string, object> analysisSummary, int totalOfflineAgents = 0)
        {
            var now = DateTime.UtcNow;
            // GetValueOrDefault returns the stored object, or 0 when the key is absent. With a
            // null summary, the ?? supplies 0 instead, so both cases print 0.
            var totalAgents = analysisSummary?.GetValueOrDefault("total_agents", 0) ?? 0;
            var onlineAgents = analysisSummary?.GetValueOrDefault("online_agents", 0) ?? 0;

            // The throttling line is added only when some agents were held back. For example, 5
            // offline with 3 to notify adds "2 agents already notified".
            var throttlingInfo = totalOfflineAgents > offlineAgents.Count
                ? $"\n🔕 Notification Throttling: {totalOfflineAgents - offlineAgents.Count} agents already notified (preventing spam)"
                : "";

            // The verbatim string keeps its line breaks and spacing, and the mail is sent as plain
            // text, so this layout is what the recipient sees. With totalOfflineAgents at its
            // default of 0, the Total line falls back to the number of listed agents.
            var body = $@"
Agent Monitoring Alert

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

⚠️  OFFLINE AGENTS DETECTED
━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

Alert Time: {now:yyyy-MM-dd HH:mm:ss} UTC
Total Agents: {totalAgents}
Online Agents: {onlineAgents}
Offline Agents (Total): {(totalOfflineAgents > 0 ? totalOfflineAgents : offlineAgents.Count)}
Offline Agents (New Alert): {offlineAgents.Count}{throttlingInfo}

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

📋 OFFLINE AGENT DETAILS (New Alerts Only)

";

            // Sorting by ascending LastStart puts the agent that started earliest, and so has the
            // longest computed offline duration, first.
            foreach (var agent in offlineAgents.OrderBy(a => a.LastStart))
            {
                // Offline duration is measured from LastStart, not from a last-seen time. For
                // example, LastStart 09:00 and now 10:30 gives "90 minutes (1.5 hours)". LastStart
                // is Central time, as AgentStatusCheckFragment reads it, so now is taken in CST.
                var offlineDuration = TimeZoneInfo.ConvertTimeFromUtc(now, TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time")) - agent.LastStart;
                var agentName = agent.Name ?? "Unknown";
                // Math.Min keeps Substring in range for short hashes; for example, a
                // five-character hash is shown whole, followed by "...".
                var shortHash = agent.Hash.Substring(0, Math.Min(8, agent.Hash.Length)) + "...";
                var ipAddress = agent.IpAddress ?? "Unknown";

                body += $@"
🔴 {agentName}
   Hash: {shortHash}
   IP Address: {ipAddress}
   Last Start: {agent.LastStart:yyyy-MM-dd HH:mm:ss} CST
   Offline Duration: {offlineDuration.TotalMinutes:F0} minutes ({offlineDuration.TotalHours:F1} hours)
";
            }

            // The closing text, including the 15-minute and two-hour criteria it describes, is
            // static wording. Only the machine name and the generation time are filled in.
            body += $@"

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

📋 RECOMMENDED ACTIONS

🔍 IMMEDIATE INVESTIGATION:
   • Check if agents are running as Windows services
   • Verify network connectivity to agent machines
   • Review agent logs for errors or crashes
   • Check system resources (CPU, memory, disk space)

🔧 TROUBLESHOOTING STEPS:
   • Restart agent services on affected machines
   • Verify agent configuration files
   • Check for Windows updates or system changes
   • Review firewall and network security settings

🚨 ESCALATION CRITERIA:
   • If agents don't come online within 30 minutes
   • If multiple agents in same location are offline
   • If critical production agents are affected

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

ℹ️  ALERT CRITERIA & NOTIFICATION THROTTLING

This alert is triggered for agents that have been offline for:
• More than 15 minutes (to avoid false alarms)
• Less than 2 hours (to avoid spam for known long-term outages)

🔕 NOTIFICATION THROTTLING:
• Only ONE notification per agent per offline period
• Re-notification only after 2+ hours for persistent issues
• New notification if agent restarts and goes offline again
• Prevents email spam while monitoring runs every 15 minutes

Agents offline for more than 2 hours are not included in this alert
to prevent notification fatigue for known extended outages.

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━

This alert was generated automatically by BRIBERIX Core Agent Monitoring.
Monitoring Agent: {Environment.MachineName}
Generated: {now:yyyy-MM-dd HH:mm:ss} UTC

━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━
";

            return body;
        }

        /// <summary>
        /// Send email using SMTP
        /// </summary>
        /// <param name="toAddress">To email address</param>
        /// <param name="subject">Email subject</param>
        /// <param name="body">Email body</param>
        /// <param name="context">Fragment context</param>
        /// <returns>True if email sent successfully</returns>
        private async Task<bool> SendEmailAsync(string toAddress, string subject, string body, FragmentContext context)
        {
            try
            {
                // Get SMTP settings from job parameters (passed from job definition)
                var fromAddress = context.GetSharedData<string>("smtp_from_address", "alerts@sender.example");
                // Every SMTP setting is read from shared data with a fallback, so a job that omits
                // one still sends with the default.
                var fromDisplayName = context.GetSharedData<string>("smtp_from_display_name", "BRIBERIX Core Agent Monitor");
                var smtpServer = context.GetSharedData<string>("smtp_server", "smtp.sendgrid.net");
                var smtpPort = context.GetSharedData<int>("smtp_port", 587);
                var smtpUsername = context.GetSharedData<string>("smtp_username", "apikey");
                // The password defaults to empty. An empty password makes the method return false
                // below without contacting the server, and the caller then records "SMTP send
                // failed".
                var smtpPassword = context.GetSharedData<string>("smtp_password", "");
                var enableSsl = context.GetSharedData<bool>("smtp_enable_ssl", true);
                var timeoutSeconds = context.GetSharedData<int>("smtp_timeout_seconds", 30);

                if (string.IsNullOrEmpty(smtpPassword))
                {
                    LoggingHelper<AgentOfflineEmailAlertFragment>.LogError("SMTP password not provided in job parameters");
                    return false;
                }

                LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Sending email via SMTP ({smtpServer}:{smtpPort}) to: {toAddress}");

                // The using declarations dispose the message and the client when the method
                // returns, which is after the awaited send has completed.
                using var mail = new MailMessage();

                // Configure sender
                mail.From = new MailAddress(fromAddress, fromDisplayName);
                // The recipient string is parsed as a single address. A value the parser rejects
                // throws, which the general catch turns into false.
                mail.To.Add(toAddress);
                mail.Subject = subject;
                mail.Body = body;
                mail.IsBodyHtml = false;

                // Configure SMTP client
                using var smtpClient = new SmtpClient(smtpServer, smtpPort);
                smtpClient.Credentials = new System.Net.NetworkCredential(smtpUsername, smtpPassword);
                smtpClient.EnableSsl = enableSsl;
                // Timeout is set in milliseconds, so the default of 30 seconds becomes 30000.
                smtpClient.Timeout = timeoutSeconds * 1000;

                // Send email
                await smtpClient.SendMailAsync(mail);

                LoggingHelper<AgentOfflineEmailAlertFragment>.LogInformation($"Email sent successfully to: {toAddress}");
                return true;
            }
            catch (SmtpException smtpEx)
            {
                // SMTP errors and all other exceptions both become false, so the caller sees only
                // a boolean and records a generic failure message.
                LoggingHelper<AgentOfflineEmailAlertFragment>.LogError($"SMTP error sending email to {toAddress}: {smtpEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentOfflineEmailAlertFragment>.LogError($"General error sending email to {toAddress}: {ex.Message}");
                return false;
            }
        }
    }
}
