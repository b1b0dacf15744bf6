using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Runtime.Commands
{
    /// <summary>
    /// Command for handling consumer discovery requests from queen bee nodes
    /// This allows queen bee nodes (active consumers) to discover capable consumer nodes
    /// </summary>
    public class ConsumerDiscoveryCommand : BaseRealtimeCommand
    {
        private readonly string _callerHash;
        private readonly string _agentHash;
        private readonly string _requestId;
        private readonly string _dataType;
        private readonly Dictionary<string, object> _parameters;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// Nothing here is validated. parameters may be null, and CanConsumeDataType handles that.
        /// </summary>
        public ConsumerDiscoveryCommand(
            string callerHash,
            string agentHash,
            string requestId,
            string dataType,
            Dictionary<string, object> parameters,
            ICacheService cacheService)
        {
            _callerHash = callerHash;
            _agentHash = agentHash;
            _requestId = requestId;
            _dataType = dataType;
            _parameters = parameters;
            _cacheService = cacheService;
            Name = nameof(ConsumerDiscoveryCommand);

            CancellationTokenSource = new System.Threading.CancellationTokenSource();
            CancellationToken = CancellationTokenSource.Token;
        }

        /// <summary>
        /// The body runs on the thread pool. The finally block always clears IsRunning and sets
        /// ExitEvent, also after an error. If the token is already cancelled, Task.Run never starts
        /// the body and neither of these happens. A missing token falls back to one that never
        /// cancels.
        /// </summary>
        public override Task Tick()
        {
            return Task.Run(() =>
            {
                IsRunning = true;
                try
                {
                    try
                    {
                        LoggingHelper<ConsumerDiscoveryCommand>.LogInformation(
                            $"Processing consumer discovery request for data type '{_dataType}' from caller: {_callerHash}",
                            useConsole: true);

                        // Check if this agent can consume the requested data type
                        var canConsume = CanConsumeDataType(_dataType);

                        // Only capable agents answer. The coordinator gets silence, not a "cannot
                        // consume" reply, so a missing answer means no.
                        if (canConsume)
                        {
                            LoggingHelper<ConsumerDiscoveryCommand>.LogInformation(
                                $"Agent can consume data type '{_dataType}' - adding to response cache",
                                useConsole: true);

                            // All agents answering one request share this list, keyed by request
                            // id. The Contains check keeps a repeated request from adding the same
                            // agent twice.
                            var responseKey = $"discovery:responses:{_requestId}";
                            var responses = _cacheService.Get<List<string>>(responseKey) ?? new List<string>();

                            if (!responses.Contains(_agentHash))
                            {
                                responses.Add(_agentHash);
                                // Each add resets the five-minute expiry of the whole list.
                                _cacheService.Set(responseKey, responses, TimeSpan.FromMinutes(5));
                            }

                            // Send success response
                            var response = JsonConvert.SerializeObject(new
                            {
                                type = "success",
                                request_id = _requestId,
                                agent_hash = _agentHash,
                                data_type = _dataType,
                                can_consume = true,
                                capabilities = GetAgentCapabilities(_dataType),
                                timestamp = DateTime.UtcNow
                            });

                            SendResultToCaller(response, _callerHash);

                            LoggingHelper<ConsumerDiscoveryCommand>.LogInformation(
                                $"Sent consumer discovery response to caller: {_callerHash}",
                                useConsole: true);
                        }
                        else
                        {
                            LoggingHelper<ConsumerDiscoveryCommand>.LogInformation(
                                $"Agent cannot consume data type '{_dataType}' - no response sent",
                                useConsole: true);
                            // Agent doesn't support this consumer data type, so we don't respond
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<ConsumerDiscoveryCommand>.LogError(
                            $"Error in ConsumerDiscoveryCommand: {ex.Message}",
                            useConsole: false);

                        // Errors are reported even though negative answers are not, so the caller
                        // can get an error but never an explicit no.
                        var errorResponse = JsonConvert.SerializeObject(new
                        {
                            type = "error",
                            request_id = _requestId,
                            agent_hash = _agentHash,
                            error = ex.Message,
                            timestamp = DateTime.UtcNow
                        });

                        SendResultToCaller(errorResponse, _callerHash);
                    }
                }
                finally
                {
                    IsRunning = false;

                    LoggingHelper<ConsumerDiscoveryCommand>.LogInformation(
                         $"ConsumerDiscoveryCommand operation completed.",
                         useConsole: true);

                    // Signal that this command has finished
                    ExitEvent?.Set();
                }
            }, CancellationToken ?? CancellationTokenSource?.Token ?? new System.Threading.CancellationToken());
        }

        /// <summary>
        /// Checks run in order and the first match wins: consumer_capabilities,
        /// consumer_data_types, cached consumer_jobs, then the request's capability parameter. Any
        /// exception gives false, which means no reply is sent.
        /// </summary>
        private bool CanConsumeDataType(string dataType)
        {
            try
            {
                // Check agent capabilities for consumer capabilities
                var agent = HttpHelper.GetAgent(_agentHash).Result;
                // .Result blocks until the agent lookup completes. A failed lookup surfaces as an
                // exception and is caught below.
                if (agent?.ParametersDictionary != null)
                {
                    // Check for explicit consumer capabilities
                    if (agent.ParametersDictionary.TryGetValue("consumer_capabilities", out var capabilities))
                    {
                        // The raw string is a comma-separated list and an entry must match exactly.
                        // For example, "temperature,humidity" does not match a request for "temp".
                        if (!string.IsNullOrEmpty(capabilities) && Array.Exists(capabilities.Split(','), c => c.Trim() == dataType))
                        {
                            return true;
                        }
                    }

                    // Check for generic consumer data types
                    if (agent.ParametersDictionary.TryGetValue("consumer_data_types", out var dataTypes))
                    {
                        if (!string.IsNullOrEmpty(dataTypes) && Array.Exists(dataTypes.Split(','), c => c.Trim() == dataType))
                        {
                            return true;
                        }
                    }
                }

                // Check for consumer jobs
                var consumerJobsKey = $"agent:{_agentHash}:consumer_jobs";
                var consumerJobs = _cacheService.Get<List<string>>(consumerJobsKey);
                // Here too an element must match exactly.
                if (consumerJobs != null && consumerJobs.Contains(dataType))
                {
                    return true;
                }

                // Check if the request names a capability parameter
                if (_parameters != null)
                {
                    if (_parameters.ContainsKey("capability"))
                    {
                        // The capability value names a key in the agent's parameters. That key's
                        // value must equal "true" in any casing. If the key is absent, the method
                        // falls through to false.
                        var capability = _parameters["capability"]?.ToString();
                        if (!string.IsNullOrEmpty(capability))
                        {
                            // Check if agent has this capability
                            if (agent?.ParametersDictionary?.TryGetValue(capability, out var capabilityValue) == true)
                            {
                                return !string.IsNullOrEmpty(capabilityValue) && capabilityValue.ToLower() == "true";
                            }
                        }
                    }
                }

                // Default to false - only respond if explicitly configured
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<ConsumerDiscoveryCommand>.LogError(
                    $"Error checking if agent can consume data type: {ex.Message}",
                    useConsole: false);
                return false;
            }
        }

        /// <summary>
        /// The result always has data_type, agent_hash and timestamp. If the lookup fails, only
        /// these three are returned. None of them matches the copy filter below, so agent
        /// parameters cannot overwrite them.
        /// </summary>
        private Dictionary<string, object> GetAgentCapabilities(string dataType)
        {
            var capabilities = new Dictionary<string, object>
            {
                ["data_type"] = dataType,
                ["agent_hash"] = _agentHash,
                ["timestamp"] = DateTime.UtcNow
            };

            try
            {
                // Get agent configuration for additional capabilities
                var agent = HttpHelper.GetAgent(_agentHash).Result;
                if (agent?.ParametersDictionary != null)
                {
                    // Add consumer-related capabilities
                    foreach (var param in agent.ParametersDictionary)
                    {
                        if (param.Key.StartsWith("consumer_") ||
                            param.Key.StartsWith("capability_") ||
                            param.Key == "location" ||
                            param.Key == "site_id" ||
                            param.Key == "company_id")
                        {
                            capabilities[param.Key] = param.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ConsumerDiscoveryCommand>.LogWarning(
                    $"Error getting agent capabilities: {ex.Message}",
                    useConsole: false);
            }

            return capabilities;
        }
    }
}
