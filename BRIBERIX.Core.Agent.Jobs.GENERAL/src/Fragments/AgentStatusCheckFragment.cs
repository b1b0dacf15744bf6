/*
 * Sorts agents into online, alert-window offline and long-offline groups by how long ago each last
 * started, measured against the current Central time. ExecuteAsync reads the "all_agents" list
 * that an earlier fragment put in the FragmentContext. AnalyzeAgentStatus picks out the agents
 * whose LastStart lies more than 15 minutes but less than 2 hours ago, and CreateAnalysisSummary
 * counts the groups. The flagged list and the summary are written back to the context as
 * "offline_agents" and "agent_analysis" for later fragments, and both are also copied into the
 * result's OutputData. Exceptions are caught and turned into a failed result instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Cache;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL.Fragments
{
    /// <summary>
    /// Agent status check fragment - analyzes agent online status and identifies offline agents
    /// </summary>
    public class AgentStatusCheckFragment : BaseFragmentCommand
    {
        /// <summary>
        /// Each instance gets its own id: the "N" format writes the Guid as 32 hex digits with no
        /// hyphens, added after the fixed prefix.
        /// </summary>
        public override string FragmentId { get; } = $"agent_status_check_{Guid.NewGuid():N}";
        /// <summary>
        /// Marks the fragment as running locally, which fits CanExecuteAsync and CanExecuteOnAgent
        /// both returning true.
        /// </summary>
        public override FragmentType Type => FragmentType.Local;

        /// <summary>
        /// Execute agent status analysis on the current agent
        /// </summary>
        public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
        {
            // The result starts as a failure, so every early return and the catch block hand back
            // Success = false unless the code reaches the success path.
            var result = new FragmentResult
            {
                FragmentId = FragmentId,
                Success = false
            };

            try
            {
                LoggingHelper<AgentStatusCheckFragment>.LogInformation($"Starting fragment {FragmentId} - Checking agent status");

                // Cancellation is checked only once, before any work starts; a cancel that arrives
                // later does not stop the analysis.
                if (context.CancellationToken.IsCancellationRequested)
                {
                    result.ErrorMessage = "Fragment execution was cancelled";
                    return result;
                }

                // Get the list of agents from the previous fragment
                var allAgents = context.GetSharedData<List<AgentConfigurationModel>>("all_agents", null);
                // A missing "all_agents" key gives null and fails the fragment. An empty list
                // passes this check and succeeds with zero agents flagged.
                if (allAgents == null)
                {
                    result.ErrorMessage = "No agents data available from previous fragment";
                    LoggingHelper<AgentStatusCheckFragment>.LogError($"Fragment {FragmentId} - No agents data found in shared context");
                    return result;
                }

                // Everything after this point, including the time-zone lookup in
                // AnalyzeAgentStatus, runs inside the try block, so a lookup failure ends up as
                // this result's ErrorMessage.
                LoggingHelper<AgentStatusCheckFragment>.LogInformation($"Fragment {FragmentId} - Analyzing {allAgents.Count} agents for offline status");

                // Analyze agent status
                var offlineAgents = await AnalyzeAgentStatus(allAgents);

                // Store results in context for next fragment
                context.SetSharedData("offline_agents", offlineAgents);

                // Create summary for result
                var analysisSummary = CreateAnalysisSummary(allAgents, offlineAgents);
                // The summary is written to the context after "offline_agents", so later fragments
                // can read either key.
                context.SetSharedData("agent_analysis", analysisSummary);

                // Success is set only after both context writes have finished without throwing.
                result.Success = true;
                result.OutputData["total_agents"] = allAgents.Count;
                result.OutputData["offline_agents_count"] = offlineAgents.Count;
                result.OutputData["offline_agents"] = offlineAgents;
                result.OutputData["analysis_summary"] = analysisSummary;
                // Set true only when at least one agent falls in the 15-minute-to-2-hour window;
                // agents offline for longer never set it.
                result.OutputData["should_send_alert"] = offlineAgents.Count > 0;

                LoggingHelper<AgentStatusCheckFragment>.LogInformation($"Fragment {FragmentId} completed successfully - {offlineAgents.Count} agents offline for 15+ minutes but less than 2 hours");
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentStatusCheckFragment>.LogError($"Error in fragment {FragmentId}: {ex.Message}");
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Check if this fragment can be executed on the current agent
        /// </summary>
        public override async Task<bool> CanExecuteAsync(FragmentContext context)
        {
            // This fragment can execute on any agent (it's local-only)
            await Task.Delay(1); // Make it properly async
            return true;
        }

        /// <summary>
        /// Check if this fragment can be executed on a specific agent
        /// </summary>
        public override bool CanExecuteOnAgent(string agentHash)
        {
            // Local fragments can run on any agent
            return true;
        }

        /// <summary>
        /// Analyze agent status and return the agents offline for 15 minutes to 2 hours
        /// </summary>
        private async Task<List<AgentConfigurationModel>> AnalyzeAgentStatus(List<AgentConfigurationModel> allAgents)
        {
            // After the fixed 50 ms wait, the classification itself runs with no further awaits.
            await Task.Delay(50); // Small delay for async operation

            var offlineAgents = new List<AgentConfigurationModel>();

            // Get current time in CST
            var cstZone = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
            // If the "Central Standard Time" id cannot be found, FindSystemTimeZoneById throws,
            // and the exception reaches ExecuteAsync's catch block.
            var nowCst = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, cstZone);
            var fifteenMinutesAgo = nowCst.AddMinutes(-15);
            // Example: at 10:00 CST the window runs from 08:00 (exclusive) to 09:45 (exclusive). A
            // LastStart of 09:30 is flagged as offline for 75 minutes, 09:50 counts as online, and
            // exactly 08:00 counts as long offline.
            var twoHoursAgo = nowCst.AddHours(-2);

            LoggingHelper<AgentStatusCheckFragment>.LogInformation($"Current time: {nowCst:yyyy-MM-dd HH:mm:ss} CST");
            LoggingHelper<AgentStatusCheckFragment>.LogInformation($"Checking agents offline between {twoHoursAgo:yyyy-MM-dd HH:mm:ss} CST and {fifteenMinutesAgo:yyyy-MM-dd HH:mm:ss} CST");

            // These three counts only feed the closing log line. Each agent lands in exactly one
            // of them, so together they add up to allAgents.Count.
            int onlineCount = 0;
            int recentlyOfflineCount = 0;
            int longOfflineCount = 0;

            foreach (var agent in allAgents)
            {
                // Agent's LastStart is taken as CST
                var agentLastStartCst = agent.LastStart.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(agent.LastStart, DateTimeKind.Unspecified)
                    : agent.LastStart;

                // DateTime comparison uses raw ticks and ignores Kind, so LastStart is compared as
                // a Central wall-clock time whatever its Kind is.
                if (agentLastStartCst >= fifteenMinutesAgo)
                {
                    // Agent is online
                    onlineCount++;
                    LoggingHelper<AgentStatusCheckFragment>.LogInformation($"Agent {agent.Name ?? "Unknown"} ({agent.Hash.Substring(0, Math.Min(8, agent.Hash.Length))}...) is ONLINE - " +
                        $"Last start: {agentLastStartCst:yyyy-MM-dd HH:mm:ss} CST");
                }
                else if (agentLastStartCst < fifteenMinutesAgo && agentLastStartCst > twoHoursAgo)
                {
                    // Agent is offline for 15+ minutes but less than 2 hours - ALERT CONDITION!
                    offlineAgents.Add(agent);
                    // Only agents in this branch are returned; online and long-offline agents
                    // appear only in the counts.
                    recentlyOfflineCount++;

                    var offlineDuration = nowCst - agentLastStartCst;
                    LoggingHelper<AgentStatusCheckFragment>.LogInformation($"Agent {agent.Name ?? "Unknown"} ({agent.Hash.Substring(0, Math.Min(8, agent.Hash.Length))}...) is OFFLINE (ALERT) - " +
                        $"Last start: {agentLastStartCst:yyyy-MM-dd HH:mm:ss} CST, Offline for: {offlineDuration.TotalMinutes:F0} minutes");
                }
                else
                {
                    // Agent is offline for more than 2 hours - no longer alert (might be intentionally offline)
                    longOfflineCount++;
                    // This branch takes every agent whose LastStart is at or before twoHoursAgo,
                    // because the branch above requires a strictly later time.
                    var offlineDuration = nowCst - agentLastStartCst;
                    LoggingHelper<AgentStatusCheckFragment>.LogInformation($"Agent {agent.Name ?? "Unknown"} ({agent.Hash.Substring(0, Math.Min(8, agent.Hash.Length))}...) offline for {offlineDuration.TotalHours:F1} hours - no alert (too long offline)");
                }
            }

            LoggingHelper<AgentStatusCheckFragment>.LogInformation($"Analysis complete: Total={allAgents.Count}, Online={onlineCount}, Recently Offline (Alert)={recentlyOfflineCount}, Long Offline (No Alert)={longOfflineCount}");
            return offlineAgents;
        }

        /// <summary>
        /// Create analysis summary for storage and reporting
        /// </summary>
        private Dictionary<string, object> CreateAnalysisSummary(List<AgentConfigurationModel> allAgents, List<AgentConfigurationModel> offlineAgents)
        {
            // The clock is read again here rather than passed in from AnalyzeAgentStatus, so the
            // summary's window and analysis_time come from a slightly later reading than the
            // classification did.
            var cstZone = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");
            var nowCst = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, cstZone);
            var fifteenMinutesAgo = nowCst.AddMinutes(-15);
            var twoHoursAgo = nowCst.AddHours(-2);

            // Uses the same >= fifteenMinutesAgo test as the online branch of AnalyzeAgentStatus.
            var onlineAgents = allAgents.Where(a =>
            {
                var lastStartCst = a.LastStart.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(a.LastStart, DateTimeKind.Unspecified)
                    : a.LastStart;
                return lastStartCst >= fifteenMinutesAgo;
            }).ToList();

            // The <= test matches the long-offline branch in AnalyzeAgentStatus, which gets every
            // agent not at or after twoHoursAgo.
            var longOfflineAgents = allAgents.Where(a =>
            {
                var lastStartCst = a.LastStart.Kind == DateTimeKind.Unspecified
                    ? DateTime.SpecifyKind(a.LastStart, DateTimeKind.Unspecified)
                    : a.LastStart;
                return lastStartCst <= twoHoursAgo;
            }).ToList();

            // The alert count is taken from the list passed in, not recomputed; the online and
            // long-term counts come from this method's own clock reading.
            return new Dictionary<string, object>
            {
                ["total_agents"] = allAgents.Count,
                ["online_agents"] = onlineAgents.Count,
                ["offline_agents_alert"] = offlineAgents.Count,
                ["offline_agents_long_term"] = longOfflineAgents.Count,
                ["analysis_time"] = nowCst,
                ["offline_agent_details"] = offlineAgents.Select(a =>
                {
                    var lastStartCst = a.LastStart.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(a.LastStart, DateTimeKind.Unspecified)
                        : a.LastStart;
                    // Each detail is an anonymous object with the hash cut to its first 8
                    // characters. Missing names and IP addresses are replaced by "Unknown".
                    return new
                    {
                        Name = a.Name ?? "Unknown",
                        Hash = a.Hash.Substring(0, Math.Min(8, a.Hash.Length)) + "...",
                        LastStart = lastStartCst,
                        OfflineMinutes = (nowCst - lastStartCst).TotalMinutes,
                        OfflineHours = (nowCst - lastStartCst).TotalHours,
                        IpAddress = a.IpAddress ?? "Unknown"
                    };
                }).ToList()
            };
        }
    }
}
