/*
 * Picks other agents that can run a job fragment and ships a fragment to one of them as a direct
 * command over SignalR. FindAgentsForFragmentAsync reads the discovered-agent entry from the cache
 * in any of several shapes and turns it into a list of hashes. It then keeps a hash only if it is
 * not the caller, the fragment accepts that agent, and an agent_info_ entry exists for it.
 * SendFragmentToAgentAsync opens its own connection for each call, serializes the fragment and its
 * context with type metadata, and counts any non-empty reply as success. Neither async method
 * throws; each logs the error and returns false or whatever list it had built so far.
 */
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Runtime.Commands
{
    /// <summary>
    /// Helper for agent-to-agent fragment communication via SignalR
    /// </summary>
    public class FragmentDistributionHelper
    {
        /// <summary>
        /// Send fragment to target agent via SignalR
        /// </summary>
        public static async Task<bool> SendFragmentToAgentAsync(IJobFragment fragment, FragmentContext context, string targetAgentHash, string callerHash, ICacheService cacheService, Microsoft.Extensions.Configuration.IConfigurationRoot configuration)
        {
            // Declared outside the try so the finally block can stop the client even when
            // StartConnectionAsync or serialization throws after it was created.
            AgentSignalRClient? signalRClient = null;
            
            try
            {
                LoggingHelper<FragmentDistributionHelper>.LogInformation($"Sending fragment {fragment.FragmentId} to agent {targetAgentHash} for execution via SignalR", toConsole: false);

                // Create SignalR client
                signalRClient = new AgentSignalRClient(ApiHelper.ADMIN_API_KEY, callerHash);
                
                // Connect to SignalR hub
                await signalRClient.StartConnectionAsync();

                // Serialize fragment and context (TypeNameHandling needed for polymorphism)
                var fragmentData = JsonConvert.SerializeObject(fragment, new JsonSerializerSettings 
                { 
                    TypeNameHandling = TypeNameHandling.All,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects 
                });
                // The fragment uses TypeNameHandling.All, so the receiver can rebuild its concrete
                // IJobFragment type. The context uses Auto, which writes $type only where a
                // runtime type differs from its declared type. PreserveReferencesHandling.Objects
                // writes $id/$ref, so an object reached twice is emitted once.
                var contextData = JsonConvert.SerializeObject(context, new JsonSerializerSettings 
                { 
                    TypeNameHandling = TypeNameHandling.Auto,
                    PreserveReferencesHandling = PreserveReferencesHandling.Objects 
                });

                // Use a single BaseDirectCommand for fragment execution
                var commandRequest = new Dictionary<string, string>
                {
                    { "Caller", callerHash },
                    { "DirectCommandType", "BaseDirectCommand" },
                    { "FragmentId", fragment.FragmentId },
                    { "FragmentType", fragment.Type.ToString() },
                    { "ParentJobId", fragment.ParentJobId?.ToString() ?? "" },
                    { "Method", "ExecuteFragment" },
                    { "FragmentData", fragmentData },
                    { "ContextData", contextData }
                };

                // Every command value is a string, so fragment and context travel as JSON text,
                // and a null ParentJobId becomes "". The hash is cut to at most 8 characters, so a
                // 5-character hash is logged whole.
                LoggingHelper<FragmentDistributionHelper>.LogInformation($"Sending BaseDirectCommand to agent {targetAgentHash.Substring(0, Math.Min(8, targetAgentHash.Length))}... for fragment {fragment.FragmentId}", toConsole: false);
                LoggingHelper<FragmentDistributionHelper>.LogInformation($"Fragment data size: {fragmentData.Length} chars, Context data size: {contextData.Length} chars", toConsole: false);

                // Send the single fragment command
                var responses = await signalRClient.SendCommandAsync(targetAgentHash, commandRequest, 120000);

                // Success means only that at least one response came back; the replies are not
                // inspected. A null or empty result counts as failure.
                if (responses != null && responses.Count > 0)
                {
                    LoggingHelper<FragmentDistributionHelper>.LogInformation($"Successfully sent fragment {fragment.FragmentId} to agent {targetAgentHash} - received {responses.Count} response(s)", toConsole: false);
                    return true;
                }
                else
                {
                    LoggingHelper<FragmentDistributionHelper>.LogWarning("No response received from agent " + targetAgentHash + " for fragment " + fragment.FragmentId, toConsole: false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Failures to connect, serialize or send all end here. The caller sees the same
                // false as for an empty reply, and only the log tells them apart.
                LoggingHelper<FragmentDistributionHelper>.LogError($"Failed to send fragment {fragment.FragmentId} to agent {targetAgentHash}: {ex.Message}", toConsole: false);
                return false;
            }
            finally
            {
                // Cleanup SignalR connection
                if (signalRClient != null)
                {
                    // The inner try keeps a failure to stop the connection from escaping the
                    // finally block and replacing the true or false already chosen.
                    try
                    {
                        await signalRClient.StopConnectionAsync();
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<FragmentDistributionHelper>.LogWarning("Error stopping SignalR connection: " + ex.Message, toConsole: false);
                    }
                }
            }
        }

        /// <summary>
        /// Find agents in hive that can execute the specified fragment
        /// </summary>
        public static async Task<List<string>> FindAgentsForFragmentAsync(IJobFragment fragment, ICacheService cacheService, string currentAgentHash)
        {
            // Created before the try so the catch can return the agents gathered before an
            // exception, giving a partial list rather than nothing.
            var suitableAgents = new List<string>();

            try
            {
                LoggingHelper<FragmentDistributionHelper>.LogInformation($"Finding agents for fragment {fragment.FragmentId} of type {fragment.Type}", toConsole: false);
                
                // The cached value may be a JObject, a JArray, a List<string>, a string[] or
                // something else. Each branch below turns one of these shapes into agentsList.
                var udpAgents = cacheService.Get<object>("udp_discovered_agents");
                if (udpAgents == null)
                {
                    LoggingHelper<FragmentDistributionHelper>.LogWarning("No UDP discovered agents found in hive cache", toConsole: false);
                    return suitableAgents;
                }

                LoggingHelper<FragmentDistributionHelper>.LogInformation($"UDP agents data type: " + udpAgents.GetType().Name, toConsole: false);
                
                // Stays empty when no branch yields hashes. For example, a fallback string that
                // fails to parse leaves it empty, and the method then returns an empty result.
                List<string> agentsList = new List<string>();
                
                // Try different approaches to convert the cached object to a list of agent hashes
                if (udpAgents is JObject jObject)
                {
                    // UDP agents stored as JObject where properties are agent hashes
                    agentsList = jObject.Properties().Select(p => p.Name).ToList();
                    // For a JObject only the property names are used as hashes; the values are
                    // ignored.
                    LoggingHelper<FragmentDistributionHelper>.LogInformation($"Parsed UDP agents object: found {agentsList.Count} agent hashes as keys", toConsole: false);
                }
                else if (udpAgents is JArray jArray)
                {
                    // Try to convert JSON array to list of strings
                    agentsList = jArray.ToObject<List<string>>() ?? new List<string>();
                    // Each array element must convert to a string, or the outer catch returns an
                    // empty list. A null conversion result also gives an empty list.
                    LoggingHelper<FragmentDistributionHelper>.LogInformation($"Parsed UDP agents array: found {agentsList.Count} agents", toConsole: false);
                }
                else if (udpAgents is List<string> stringList)
                {
                    // Already a list of strings
                    agentsList = stringList;
                    // This uses the cached list instance itself; the loop below only reads it.
                    LoggingHelper<FragmentDistributionHelper>.LogInformation($"Used UDP agents list: found {agentsList.Count} agents", toConsole: false);
                }
                else if (udpAgents is string[] stringArray)
                {
                    // Array of strings
                    agentsList = stringArray.ToList();
                    LoggingHelper<FragmentDistributionHelper>.LogInformation($"Converted UDP agents array: found {agentsList.Count} agents", toConsole: false);
                }
                else
                {
                    // Try JSON parsing as fallback
                    try
                    {
                        // The fallback parses the value's text as a JSON object. Array text or
                        // non-JSON makes JObject.Parse throw, which is caught here, leaving the
                        // list empty.
                        var jsonString = udpAgents.ToString();
                        if (!string.IsNullOrEmpty(jsonString))
                        {
                            var parsedObject = JObject.Parse(jsonString);
                            agentsList = parsedObject.Properties().Select(p => p.Name).ToList();
                            LoggingHelper<FragmentDistributionHelper>.LogInformation($"Parsed UDP agents JSON string: found {agentsList.Count} agent hashes", toConsole: false);
                        }
                    }
                    catch (Exception parseEx)
                    {
                        LoggingHelper<FragmentDistributionHelper>.LogError("Failed to parse UDP agents data: " + parseEx.Message, toConsole: false);
                        // Logs the raw value so an unrecognised cache shape can be seen.
                        LoggingHelper<FragmentDistributionHelper>.LogInformation($"UDP agents data type: {udpAgents.GetType().Name}, value: {udpAgents}", toConsole: false);
                    }
                }

                LoggingHelper<FragmentDistributionHelper>.LogInformation($"Found {agentsList.Count} agents in hive", toConsole: false);

                // Cache order is kept, and nothing removes duplicates. A hash repeated in an array
                // or list is checked, and possibly added, more than once, while JObject keys are
                // unique.
                foreach (var agentHash in agentsList)
                {
                    // Skip the calling agent itself
                    if (agentHash == currentAgentHash)
                        continue;

                    // Check if agent can execute this fragment
                    if (fragment.CanExecuteOnAgent(agentHash))
                    {
                        // Verify agent has an info entry in cache
                        var agentInfoKey = $"agent_info_{agentHash}";
                        // Only the presence of the entry matters; its contents are not read here.
                        var agentInfo = cacheService.Get<object>(agentInfoKey);
                        
                        if (agentInfo != null)
                        {
                            suitableAgents.Add(agentHash);
                            LoggingHelper<FragmentDistributionHelper>.LogInformation($"Agent {agentHash.Substring(0, Math.Min(8, agentHash.Length))}... can execute fragment {fragment.FragmentId}", toConsole: false);
                        }
                        else
                        {
                            LoggingHelper<FragmentDistributionHelper>.LogWarning($"Agent {agentHash} found in UDP list but no agent info in cache - may be offline", toConsole: false);
                        }
                    }
                }

                LoggingHelper<FragmentDistributionHelper>.LogInformation($"Found {suitableAgents.Count} suitable agents for fragment {fragment.FragmentId}", toConsole: false);
                return suitableAgents;
            }
            catch (Exception ex)
            {
                // An exception from CanExecuteOnAgent or a cache lookup partway through ends the
                // loop. The agents already accepted are still returned.
                LoggingHelper<FragmentDistributionHelper>.LogError($"Error finding agents for fragment {fragment.FragmentId}: {ex.Message}", toConsole: false);
                return suitableAgents;
            }
        }

        /// <summary>
        /// Get agent capabilities from cache for fragment capability checking
        /// </summary>
        public static object? GetAgentCapabilities(string agentHash, ICacheService cacheService)
        {
            try
            {
                // Uses the same agent_info_ key format that FindAgentsForFragmentAsync checks, so
                // the two methods read the same entry.
                var agentInfoKey = $"agent_info_{agentHash}";
                var agentInfoObj = cacheService.Get<object>(agentInfoKey);
                // Returns the cached object as is, without conversion. The result is null when the
                // lookup yields null or throws.
                return agentInfoObj;
            }
            catch (Exception ex)
            {
                LoggingHelper<FragmentDistributionHelper>.LogError($"Error getting capabilities for agent {agentHash}: {ex.Message}", toConsole: false);
                return null;
            }
        }
    }
}
