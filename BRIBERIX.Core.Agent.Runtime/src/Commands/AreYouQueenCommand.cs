using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Runtime.Commands
{
    /// <summary>
    /// Command that allows an agent to check if another agent is a queen
    /// Usage: are_you_queen&lt;agent_hash&gt;
    /// </summary>
    public class AreYouQueenCommand : BaseRealtimeCommand
    {
        private readonly string _callerHash;
        private readonly string _targetAgentHash;
        private readonly ICacheService _cacheService;

        public AreYouQueenCommand(string callerHash, string targetAgentHash, ICacheService cacheService)
        {
            // callerHash is not null-checked; targetAgentHash and cacheService are required.
            CallingAgentHash = _callerHash = callerHash;
            _targetAgentHash = targetAgentHash ?? throw new ArgumentNullException(nameof(targetAgentHash));
            _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
            Name = nameof(AreYouQueenCommand);

            // Initialize cancellation support
            CancellationTokenSource = new System.Threading.CancellationTokenSource();
            CancellationToken = CancellationTokenSource.Token;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. The success path sends a reply and then
        /// raises command completed. The error path sends a reply but does not raise command
        /// completed.
        /// </summary>
        public override Task Tick()
        {
            try
            {
                LoggingHelper<AreYouQueenCommand>.LogInformation(
                    $"👑🐝 AreYouQueenCommand: Checking if agent {_targetAgentHash.Substring(0, 8)}... is a queen",
                    useConsole: false // Background operation
                );

                // is_queen must stay a bool, because later checks unbox it with (bool) casts.
                // queen_data stays null unless the target matches queen_bee_data.
                var response = new Dictionary<string, object>
                {
                    ["success"] = true,
                    ["agent_hash"] = _targetAgentHash,
                    ["timestamp"] = DateTime.UtcNow,
                    ["is_queen"] = false,
                    ["queen_data"] = null
                };

                // Check if target agent is the current queen
                var queenData = _cacheService.Get<Dictionary<string, object>>("queen_bee_data");
                // Two sources are checked in order: the shared queen_bee_data first, then the
                // target's own agent_info entry. The second is read only when the first did not
                // match. The hash comparison is exact and case-sensitive.
                if (queenData != null)
                {
                    // Check current_queen field
                    if (queenData.TryGetValue("current_queen", out var currentQueen))
                    {
                        var queenHash = currentQueen?.ToString();
                        if (!string.IsNullOrEmpty(queenHash) && queenHash == _targetAgentHash)
                        {
                            response["is_queen"] = true;
                            response["queen_data"] = queenData;
                            LoggingHelper<AreYouQueenCommand>.LogInformation(
                                $"👑✅ Agent {_targetAgentHash.Substring(0, 8)}... IS a queen (from queen_bee_data)",
                                useConsole: false
                            );
                        }
                    }
                }

                // If not found in queen_bee_data, check if agent is currently in queen role
                if (!(bool)response["is_queen"])
                {
                    var agentInfoKey = $"agent_info_{_targetAgentHash}";
                    var agentInfo = _cacheService.Get<Dictionary<string, object>>(agentInfoKey);

                    // is_queen may be stored as a bool or a string. ToString plus bool.TryParse
                    // accepts "True" and "true" alike; any other value means not queen.
                    if (agentInfo?.TryGetValue("is_queen", out var isQueenValue) == true)
                    {
                        if (bool.TryParse(isQueenValue?.ToString(), out var isQueen) && isQueen)
                        {
                            response["is_queen"] = true;
                            // On this path the reply carries agent_info instead of queen_data, and
                            // queen_data stays null.
                            response["agent_info"] = agentInfo;
                            LoggingHelper<AreYouQueenCommand>.LogInformation(
                                $"👑✅ Agent {_targetAgentHash.Substring(0, 8)}... IS a queen (from agent_info)",
                                useConsole: false
                            );
                        }
                    }
                }

                // Additional queen-related data if they are a queen
                if ((bool)response["is_queen"])
                {
                    // Get hive status if available
                    var hiveStatus = _cacheService.Get<object>("hive_status_current");
                    // These extra keys are added only when the cache holds them, so callers must
                    // treat hive_status, hive_members and regional_statuses as optional.
                    if (hiveStatus != null)
                    {
                        response["hive_status"] = hiveStatus;
                    }

                    // Get UDP discovered agents if available
                    var discoveredAgents = _cacheService.Get<object>("udp_discovered_agents");
                    if (discoveredAgents != null)
                    {
                        response["hive_members"] = discoveredAgents;
                    }

                    // Check for any regional coordination data
                    var regionalStatuses = _cacheService.Get<object>("regional_hive_statuses");
                    if (regionalStatuses != null)
                    {
                        response["regional_statuses"] = regionalStatuses;
                    }
                }
                else
                {
                    LoggingHelper<AreYouQueenCommand>.LogInformation(
                        $"👑❌ Agent {_targetAgentHash.Substring(0, 8)}... is NOT a queen",
                        useConsole: false
                    );
                }

                // Serialize response
                var resultJson = JsonConvert.SerializeObject(response, new JsonElementConverter());

                // Send response back to caller
                LoggingHelper<AreYouQueenCommand>.LogInformation(
                    $"👑📡 AreYouQueenCommand: Sending response to caller {_callerHash}",
                    useConsole: false
                );

                // The reply goes to the caller, not to the agent being checked.
                SendResultToCaller(resultJson, _callerHash);

                LoggingHelper<AreYouQueenCommand>.LogInformation(
                    $"👑✅ AreYouQueenCommand: Response sent successfully to {_callerHash}",
                    useConsole: false
                );

                // Raise command completed event to trigger cleanup
                RaiseCommandCompleted();
            }
            catch (Exception ex)
            {
                LoggingHelper<AreYouQueenCommand>.LogError(
                    $"👑💥 Error in AreYouQueenCommand: {ex.Message}",
                    useConsole: false
                );

                // Send error response
                var errorResponse = new Dictionary<string, object>
                {
                    ["success"] = false,
                    ["error"] = ex.Message,
                    ["agent_hash"] = _targetAgentHash,
                    ["timestamp"] = DateTime.UtcNow
                };

                // The error reply has no is_queen key, so callers must check success first.
                var errorJson = JsonConvert.SerializeObject(errorResponse);
                SendResultToCaller(errorJson, _callerHash);
            }

            return Task.CompletedTask;
        }
    }
}
