using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Logging;
using Newtonsoft.Json.Linq;

namespace BRIBERIX.Core.Agent.Hive.Local
{
    /// <summary>
    /// Client for local hive integration - discovers and communicates with local hive system via queen agents
    /// </summary>
    public class LocalHiveClient : ILocalHiveClient, IDisposable
    {
        /// <summary>
        /// Default admin API key for agent operations
        /// </summary>
        public static string API_KEY { get; set; } = ApiHelper.ADMIN_API_KEY;

        /// <summary>
        /// Cache service for local operations
        /// </summary>
        private readonly ICacheService _cacheService;

        /// <summary>
        /// SignalR client for hub communication
        /// </summary>
        private readonly AgentSignalRClient _signalRClient;

        /// <summary>
        /// Current agent's hash identifier
        /// </summary>
        private readonly string _currentAgentHash;

        /// <summary>
        /// Initializes a new instance of LocalHiveClient
        /// </summary>
        /// <param name="cacheService">Cache service for local operations</param>
        /// <param name="currentAgentHash">Current agent's hash identifier</param>
        public LocalHiveClient(ICacheService cacheService, string currentAgentHash)
        {
            // Both arguments are checked before the SignalR client is built, so a null hash never
            // reaches it; an empty hash is still accepted here.
            _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
            _currentAgentHash = currentAgentHash ?? throw new ArgumentNullException(nameof(currentAgentHash));
            // The client takes the static API_KEY as it stands at construction, so changing
            // API_KEY later does not affect instances already created.
            _signalRClient = new AgentSignalRClient(API_KEY, currentAgentHash);
        }

        /// <summary>
        /// Discovers local hives by querying agents with "AreYouQueen" and collecting those that report being queen
        /// </summary>
        /// <returns>List of queen agent hashes found</returns>
        public async Task<List<string>> DiscoverQueenAgentsAsync()
        {
            // Any failure, including a broadcast error, is logged and turned into an empty list,
            // so callers cannot tell "no queens" from "discovery failed".
            try
            {
                LoggingHelper<LocalHiveClient>.LogInformation($"Starting queen agent discovery via broadcast");

                // Create the AreYouQueen SignalR command
                var areYouQueenCommand = new Dictionary<string, string>
                {
                    ["DirectCommandType"] = "AreYouQueen",
                    ["Caller"] = _currentAgentHash
                };

                LoggingHelper<LocalHiveClient>.LogInformation($"Broadcasting AreYouQueen command to all agents");
                // The broadcast waits up to two minutes, and every discovery call pays this wait,
                // so methods that call discovery more than once wait that long more than once.
                var responses = await _signalRClient.BroadcastCommandAsync(areYouQueenCommand, TimeSpan.FromMinutes(2));
                var queenAgents = new List<string>();

                // A queen is counted only when "success" and "is_queen" both parse as true from
                // their string form, so "True", "true" and a boxed bool all pass, while missing or
                // unparsable values are skipped.
                foreach (var response in responses)
                {
                    // Check if this is a successful AreYouQueen response indicating this agent is a queen
                    if (response.TryGetValue("success", out var successObj) && bool.TryParse(successObj?.ToString(), out var success) && success)
                    {
                        if (response.TryGetValue("is_queen", out var isQueenObj) && bool.TryParse(isQueenObj?.ToString(), out var isQueen) && isQueen)
                        {
                            if (response.TryGetValue("agent_hash", out var agentHashObj))
                            {
                                var agentHash = agentHashObj?.ToString();
                                // Duplicate replies from the same agent are dropped, and the list
                                // keeps the order in which agents first answered.
                                if (!string.IsNullOrEmpty(agentHash) && !queenAgents.Contains(agentHash))
                                {
                                    queenAgents.Add(agentHash);
                                    // The [..8] slice throws on a hash shorter than eight
                                    // characters; that exception reaches the outer catch and
                                    // discards every queen found so far.
                                    LoggingHelper<LocalHiveClient>.LogInformation($"👑 Found queen agent: {agentHash[..8]}...");
                                }
                            }
                        }
                    }
                }

                LoggingHelper<LocalHiveClient>.LogInformation($"Discovered {queenAgents.Count} queen agents from {responses.Count} responses");
                return queenAgents;
            }
            catch (Exception ex)
            {
                LoggingHelper<LocalHiveClient>.LogError($"Error discovering queen agents: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets local hive cache data from a specific queen agent
        /// </summary>
        /// <param name="agentHash">Queen agent hash</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Local hive cache data or null if failed</returns>
        public async Task<LocalHiveCacheData?> GetLocalHiveCacheAsync(string agentHash, CancellationToken cancellationToken = default)
        {
            // Every failure path returns null, whether it is no reply, an unsuccessful reply or an
            // exception, so callers treat null as "unreachable".
            try
            {
                LoggingHelper<LocalHiveClient>.LogInformation($"Getting local hive cache for agent: {agentHash}");

                // Create the GetLocalHiveCache SignalR command
                var getCacheCommand = new Dictionary<string, string>
                {
                    ["DirectCommandType"] = "GetLocalHiveCache",
                    ["Caller"] = _currentAgentHash,
                    ["AgentHash"] = agentHash
                };

                // The [..8] slice throws when agentHash is shorter than eight characters, and the
                // method then returns null from the catch.
                LoggingHelper<LocalHiveClient>.LogInformation($"Sending GetLocalHiveCache command to agent {agentHash[..8]}...");
                // The cancellation token is not passed on; the only time limit on this request is
                // the ten-second timeout given here.
                var responses = await _signalRClient.SendCommandAsync(
                    agentHash, 
                    getCacheCommand, 
                    (int)TimeSpan.FromSeconds(10).TotalMilliseconds
                );

                if (responses?.Count > 0)
                {
                    // Only the first reply is read, and any further replies are ignored.
                    var response = responses[0];

                    if (response.TryGetValue("success", out var successObj) && bool.TryParse(successObj?.ToString(), out var success) && success)
                    {
                        var cacheData = new LocalHiveCacheData
                        {
                            Success = success,
                            AgentHash = agentHash,
                            Timestamp = DateTime.UtcNow
                        };

                        // Optional fields keep their defaults when absent or of the wrong type.
                        // The reply is parsed by Newtonsoft, so hive_cache_data and statistics
                        // arrive as JObject and are turned into dictionaries here.
                        if (response.TryGetValue("cache_type", out var cacheTypeObj))
                            cacheData.CacheType = cacheTypeObj?.ToString() ?? "";

                        if (response.TryGetValue("hive_cache_data", out var hiveCacheObj) && AsDictionary(hiveCacheObj) is Dictionary<string, object> hiveCache)
                            cacheData.HiveCacheData = hiveCache;

                        if (response.TryGetValue("statistics", out var statsObj) && AsDictionary(statsObj) is Dictionary<string, object> stats)
                            cacheData.Statistics = stats;

                        // A successful reply can still carry an error text, and it is kept next to
                        // the data.
                        if (response.TryGetValue("error", out var errorObj))
                            cacheData.Error = errorObj?.ToString();

                        LoggingHelper<LocalHiveClient>.LogInformation($"✅ Received local hive cache data from agent {agentHash[..8]}...");
                        return cacheData;
                    }
                    else
                    {
                        LoggingHelper<LocalHiveClient>.LogWarning($"❌ Agent {agentHash[..8]}... returned unsuccessful response");
                        if (response.TryGetValue("error", out var errorObj))
                        {
                            LoggingHelper<LocalHiveClient>.LogWarning($"Error: {errorObj}");
                        }
                    }
                }
                else
                {
                    LoggingHelper<LocalHiveClient>.LogWarning($"❌ No response received from agent {agentHash[..8]}...");
                }

                return null;
            }
            catch (Exception ex)
            {
                LoggingHelper<LocalHiveClient>.LogError($"Error getting local hive cache for agent: {agentHash}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Gets local hive cache data from multiple queen agents
        /// </summary>
        /// <param name="agentHashes">Collection of queen agent hashes</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Dictionary of agent hash to cache data</returns>
        public async Task<Dictionary<string, LocalHiveCacheData>> GetLocalHiveCacheFromMultipleAgentsAsync(IEnumerable<string> agentHashes, CancellationToken cancellationToken = default)
        {
            // A failed agent is stored with a null value even though the value type is
            // non-nullable, so readers must check each entry for null.
            var results = new Dictionary<string, LocalHiveCacheData>();

            try
            {
                // Create tasks for all agents
                var tasks = agentHashes.Select(async agentHash =>
                {
                    // All requests start at once with no limit on concurrency, one per hash in the
                    // input.
                    var cacheData = await GetLocalHiveCacheAsync(agentHash, cancellationToken);
                    return new { AgentHash = agentHash, CacheData = cacheData };
                });

                // Wait for all requests to complete
                var completedResults = await Task.WhenAll(tasks);

                // Process results
                foreach (var result in completedResults)
                {
                    // The indexer assignment means a repeated hash simply overwrites its earlier
                    // entry instead of throwing.
                    results[result.AgentHash] = result.CacheData!;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<LocalHiveClient>.LogError($"Error getting local hive cache from multiple agents: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// Gets all local hives by discovering queen agents and getting their hive data
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of local hives</returns>
        public async Task<List<LocalHiveInfo>> GetAllLocalHivesAsync(CancellationToken cancellationToken = default)
        {
            // Each queen becomes its own one-agent hive whose ID is the queen's hash. Agents that
            // are not queens never appear in the result.
            var localHives = new List<LocalHiveInfo>();

            try
            {
                // First discover queen agents
                var queenAgents = await DiscoverQueenAgentsAsync();

                // Get local hive cache from each queen agent
                foreach (var agentHash in queenAgents)
                {
                    // Agents are queried one after another, so the total time grows with the
                    // number of queens.
                    var cacheData = await GetLocalHiveCacheAsync(agentHash, cancellationToken);
                    if (cacheData != null)
                    {
                        // Create a local hive info object from the cache data
                        var hiveInfo = new LocalHiveInfo
                        {
                            HiveId = agentHash, // Use agent hash as hive ID
                            HiveName = $"Hive_{agentHash}",
                            AgentHashes = new List<string> { agentHash },
                            QueenHash = cacheData.HasQueenData ? agentHash : null,
                            HealthStatus = cacheData.Success ? "Healthy" : "Unhealthy",
                            LastUpdated = cacheData.Timestamp,
                            SourceAgents = new List<string> { agentHash }
                        };
                        // Cache data is only returned when Success is true, so every hive added
                        // here is "Healthy". Unreachable queens are left out rather than recorded
                        // as "Unhealthy".
                        localHives.Add(hiveInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<LocalHiveClient>.LogError($"Error getting all local hives: {ex.Message}");
            }

            return localHives;
        }

        /// <summary>
        /// Gets local hive statistics from queen agents
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Local hive statistics</returns>
        public async Task<LocalHiveStatistics> GetLocalHiveStatisticsAsync(CancellationToken cancellationToken = default)
        {
            var statistics = new LocalHiveStatistics();

            try
            {
                // This call runs discovery internally, and the line after it runs discovery again,
                // so the broadcast and every cache fetch happen twice. The two passes may also see
                // different sets of queens.
                var localHives = await GetAllLocalHivesAsync(cancellationToken);
                var queenAgents = await DiscoverQueenAgentsAsync();
                var agentCacheData = new List<LocalHiveCacheData>();

                // Get cache data from all queen agents
                foreach (var agentHash in queenAgents)
                {
                    var cacheData = await GetLocalHiveCacheAsync(agentHash, cancellationToken);
                    if (cacheData != null)
                    {
                        agentCacheData.Add(cacheData);
                    }
                }

                statistics.TotalLocalHives = localHives.Count;
                // Each hive holds exactly one agent, so this sum equals TotalLocalHives.
                statistics.TotalAgents = localHives.Sum(h => h.AgentHashes.Count);
                // Only successful fetches enter agentCacheData, so this count equals the number of
                // entries in the list.
                statistics.ResponsiveAgents = agentCacheData.Count(c => c.Success);
                statistics.AgentsWithQueenData = agentCacheData.Count(c => c.HasQueenData);
                statistics.AgentsWithHiveStatus = agentCacheData.Count(c => c.HasHiveStatus);

                // Count by cache type
                foreach (var cacheData in agentCacheData)
                {
                    var cacheType = cacheData.CacheType;
                    // An empty or missing cache type is left out of the distribution, so its
                    // counts can add up to less than ResponsiveAgents.
                    if (!string.IsNullOrEmpty(cacheType))
                    {
                        statistics.CacheTypeDistribution[cacheType] = statistics.CacheTypeDistribution.GetValueOrDefault(cacheType, 0) + 1;
                    }
                }

                // Count by health status
                foreach (var hive in localHives)
                {
                    var health = hive.HealthStatus;
                    statistics.HealthDistribution[health] = statistics.HealthDistribution.GetValueOrDefault(health, 0) + 1;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<LocalHiveClient>.LogError($"Error getting local hive statistics: {ex.Message}");
            }

            // When an error occurs, the partly filled statistics are returned instead of being
            // discarded.
            return statistics;
        }

        /// <summary>
        /// Checks if a queen agent is responsive by attempting to retrieve its cache
        /// </summary>
        /// <param name="agentHash">Queen agent hash</param>
        /// <param name="timeoutMs">Timeout in milliseconds</param>
        /// <returns>True if agent is responsive</returns>
        public async Task<bool> IsAgentResponsiveAsync(string agentHash, int timeoutMs = 5000)
        {
            try
            {
                // The token is not honoured further down the call chain, so this timeout does not
                // shorten the ten-second request timeout and the cancellation branch is unlikely
                // to fire.
                using var cts = new CancellationTokenSource(timeoutMs);
                var cacheData = await GetLocalHiveCacheAsync(agentHash, cts.Token);
                return cacheData != null;
            }
            catch (OperationCanceledException)
            {
                LoggingHelper<LocalHiveClient>.LogWarning($"Agent {agentHash} did not respond within {timeoutMs}ms");
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<LocalHiveClient>.LogError($"Error checking if agent {agentHash} is responsive: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A reply value as a dictionary: as it is, or converted from the JObject Newtonsoft gives.
        /// </summary>
        private static Dictionary<string, object>? AsDictionary(object? value) =>
            value as Dictionary<string, object> ?? (value as JObject)?.ToObject<Dictionary<string, object>>();

        public void Dispose()
        {
        }
    }
}
