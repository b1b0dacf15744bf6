/*
 * Builds read-only views of "hives", which are groups of agents that share a subnet, from values
 * held in an ICacheService: the "udp_discovered_agents" map, the "queen_bee_data" entry, and keys
 * with the prefixes agent_info_ and global_agent_. An agent's ipAddress is reduced to a subnet by
 * GetSubnetFromIP and then to a hive ID by GenerateHiveId. GetHiveAsync scans every discovered
 * agent for that ID and aggregates counts, health, CPU and memory. GetAllHivesAsync, the
 * statistics, the filters and the metrics are all layered on that call. CurrentHiveId is shared
 * state, set by InitializeCurrentHiveIdAsync from a background task at construction, from the
 * refresh timer, and on demand by the current-hive methods. Most public methods catch their own
 * exceptions, report them through LogError, and return null, false or an empty result.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Models.Hive;
using BRIBERIX.Core.Agent.Hive.Local;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Hive
{
    /// <summary>
    /// Comprehensive Hive Client implementation
    /// Provides both global (hive-agent) and local (agent-specific) hive monitoring capabilities
    /// </summary>
    public class HiveClient : IHiveClient, IDisposable
    {
        private readonly ICacheService _cacheService;
        private readonly HiveClientConfig _config;
        private readonly ILogger<HiveClient>? _logger;
        /// <summary>
        /// Assigned only when EnableAutoRefresh is set and otherwise left null, which is why
        /// Dispose reaches it with the null-conditional operator.
        /// </summary>
        private readonly Timer _refreshTimer;
        /// <summary>
        /// Nothing is built until GetLocalHiveClient is first called, and Dispose disposes the
        /// instance only if it was created.
        /// </summary>
        private readonly Lazy<ILocalHiveClient> _localHiveClient;
        
        // Events
        public event EventHandler<HiveDataUpdatedEventArgs>? HiveDataUpdated;
        public event EventHandler<QueenChangedEventArgs>? QueenChanged;
        /// <summary>
        /// Raised by LogError once for every caught failure, on whichever thread hit the error. For
        /// timer refreshes that is a thread-pool thread.
        /// </summary>
        public event EventHandler<HiveErrorEventArgs>? Error;

        /// <summary>
        /// The constructor rejects a null or empty hash. Log messages and fallback names take
        /// Substring(0, 8) of it, so a hash shorter than eight characters throws there.
        /// </summary>
        public string CurrentAgentHash => _config.AgentHash;
        /// <summary>
        /// Stays null until InitializeCurrentHiveIdAsync finds this agent's ipAddress. It can be
        /// written from the background task and the timer as well as from callers.
        /// </summary>
        public string? CurrentHiveId { get; private set; }
        /// <summary>
        /// Starts true and changes only inside TestConnectivityAsync.
        /// </summary>
        public bool IsConnected { get; private set; } = true;
        /// <summary>
        /// Lets Dispose run its cleanup once, so repeated calls do nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Initialize the Hive Client
        /// </summary>
        public HiveClient(ICacheService cacheService, HiveClientConfig config, ILogger<HiveClient>? logger = null)
        {
            _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger;

            // Checked after the fields are assigned but before the lazy client, the background
            // initialization and the timer are set up, so a bad config throws before any work is
            // started.
            if (string.IsNullOrEmpty(_config.AgentHash))
                throw new ArgumentException("AgentHash must be provided in config", nameof(config));

            // Initialize local hive client lazily
            _localHiveClient = new Lazy<ILocalHiveClient>(() => 
                new LocalHiveClient(_cacheService, _config.AgentHash));

            // Initialize current hive info
            _ = Task.Run(async () => await InitializeCurrentHiveIdAsync());

            // Start auto-refresh timer if enabled
            if (_config.EnableAutoRefresh)
            {
                // The callback is an async lambda that the Timer runs without awaiting. The first
                // tick comes after RefreshInterval and the rest follow every RefreshInterval.
                // RefreshHiveDataAsync catches its own exceptions, so a failed tick does not
                // escape onto the timer thread.
                _refreshTimer = new Timer(
                    async _ => await RefreshHiveDataAsync(),
                    null,
                    _config.RefreshInterval,
                    _config.RefreshInterval);
            }

            // Runs after the fire-and-forget hive-ID task has been queued, so the constructor
            // returns without waiting for CurrentHiveId to be known.
            LoggingHelper<HiveClient>.LogInformation($"🐝 HiveClient initialized for agent {_config.AgentHash.Substring(0, 8)}");
        }

        #region Hive Information

        /// <summary>
        /// Get information about the current hive
        /// </summary>
        public async Task<HiveInfo?> GetCurrentHiveAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The constructor's background initialization may not have run yet, or may not
                // have found this agent, so the lookup is retried here.
                // InitializeCurrentHiveIdAsync does its work synchronously, so CurrentHiveId is
                // settled once the await returns.
                if (string.IsNullOrEmpty(CurrentHiveId))
                {
                    await InitializeCurrentHiveIdAsync();
                }

                // Null when this agent's address is still unknown. Otherwise the result is the
                // same as calling GetHiveAsync directly.
                return string.IsNullOrEmpty(CurrentHiveId) ? null : await GetHiveAsync(CurrentHiveId, cancellationToken);
            }
            catch (Exception ex)
            {
                LogError("Error getting current hive", ex);
                return null;
            }
        }

        /// <summary>
        /// Get information about a specific hive by ID - GLOBAL HIVE VISION
        /// </summary>
        public async Task<HiveInfo?> GetHiveAsync(string hiveId, CancellationToken cancellationToken = default)
        {
            // Builds the hive from a fresh read of the whole discovery map rather than from any
            // stored result, so each call reflects the cache at that moment.
            try
            {
                // Get UDP-discovered agents (the real global hive!)
                var udpDiscoveredAgents = _cacheService.Get<Dictionary<string, Dictionary<string, string>>>("udp_discovered_agents");
                
                // With no discovery map in the cache, no hive can be resolved, whatever ID is
                // asked for.
                if (udpDiscoveredAgents == null)
                {
                    LoggingHelper<HiveClient>.LogWarning($"🐝 No UDP discovered agents found in cache for hive {hiveId}");
                    return null;
                }

                // Generate hiveId pattern matching logic (same as overview)
                var hiveAgents = new List<HiveAgentInfo>();
                
                foreach (var kvp in udpDiscoveredAgents)
                {
                    var agentHash = kvp.Key;
                    var agentData = kvp.Value;
                    
                    // Generate hiveId for this agent using same logic as overview
                    if (agentData.TryGetValue("ipAddress", out var ipAddress))
                    {
                        var agentHiveId = GenerateHiveId(GetSubnetFromIP(ipAddress));
                        
                        // Check if this agent belongs to the requested hive
                        if (agentHiveId == hiveId)
                        {
                            var agentInfo = CreateHiveAgentInfo(agentHash, agentData);
                            hiveAgents.Add(agentInfo);
                        }
                    }
                }

                // An ID with no matching members gives null rather than an empty hive, so callers
                // cannot tell a well-formed but empty hive from an unknown one.
                if (hiveAgents.Count == 0)
                {
                    return null;
                }

                // Get queen election info
                var queenInfo = await GetQueenElectionInfoAsync(cancellationToken);
                // The queen data is a single cache entry that is not keyed by hive. It is attached
                // only when its queen hash is one of this hive's members, and every other hive
                // reports no queen.
                if (queenInfo != null && !hiveAgents.Any(a => a.AgentHash == queenInfo.QueenHash))
                {
                    queenInfo = null;
                }
                
                // The name and subnet come back from the ID, so "hive-10-20-x" gives Subnet
                // "10.20.x" and HiveName "HIVE 10.20.x". DefaultIfEmpty(0f) keeps Average from
                // throwing when no agent is online. CreateHiveAgentInfo does not assign the CPU or
                // memory fields, so these sums and averages use whatever values HiveAgentInfo
                // starts with.
                var hiveInfo = new HiveInfo
                {
                    HiveId = hiveId,
                    HiveName = GetFriendlyHiveName(GetSubnetFromHiveId(hiveId)),
                    Subnet = GetSubnetFromHiveId(hiveId),
                    AgentCount = hiveAgents.Count,
                    ActiveAgentCount = hiveAgents.Count(a => a.IsOnline),
                    QueenHash = queenInfo?.QueenHash,
                    QueenName = queenInfo?.QueenName,
                    QueenLastUpdated = queenInfo?.ElectedAt,
                    HealthStatus = CalculateHiveHealth(hiveAgents),
                    AverageCpuUsage = hiveAgents.Where(a => a.IsOnline).Select(a => a.CpuUsagePercent).DefaultIfEmpty(0f).Average(),
                    AverageMemoryUsage = CalculateAverageMemoryUsage(hiveAgents),
                    TotalAvailableMemoryMB = hiveAgents.Sum(a => a.AvailableMemoryMB),
                    LastUpdated = DateTime.UtcNow,
                    AgentHashes = hiveAgents.Select(a => a.AgentHash).ToList()
                };

                return hiveInfo;
            }
            catch (Exception ex)
            {
                // The error is logged and raised as the Error event, and the caller sees the same
                // null as for a hive that does not exist.
                LogError($"Error getting hive {hiveId}", ex);
                return null;
            }
        }

        /// <summary>
        /// Get information about all known hives (global hive vision)
        /// </summary>
        public async Task<List<HiveInfo>> GetAllHivesAsync(CancellationToken cancellationToken = default)
        {
            // Discovers hive IDs by grouping, then resolves each one again through GetHiveAsync.
            // Every group rereads and rescans the whole discovery map and the queen entry, so the
            // cost grows with groups times agents.
            try
            {
                var hives = new List<HiveInfo>();

                // Get all cached hive data
                var udpDiscoveredAgents = _cacheService.Get<Dictionary<string, Dictionary<string, string>>>("udp_discovered_agents");
                
                if (udpDiscoveredAgents == null)
                {
                    return hives;
                }

                // Group agents by their subnet (part of hiveId generation logic)
                var hiveGroups = udpDiscoveredAgents
                    .Where(kvp => kvp.Value.ContainsKey("ipAddress"))
                    .GroupBy(kvp => GenerateHiveId(GetSubnetFromIP(kvp.Value["ipAddress"])))
                    .ToList();

                // Groups whose GetHiveAsync call returns null, for example after an error or after
                // the map changed between the two reads, are left out silently.
                foreach (var hiveGroup in hiveGroups)
                {
                    var hiveInfo = await GetHiveAsync(hiveGroup.Key, cancellationToken);
                    if (hiveInfo != null)
                    {
                        hives.Add(hiveInfo);
                    }
                }

                return hives;
            }
            catch (Exception ex)
            {
                LogError("Error getting all hives", ex);
                return new List<HiveInfo>();
            }
        }

        #endregion

        #region Queen Bee

        /// <summary>
        /// Get information about the current queen bee and election process
        /// </summary>
        public async Task<QueenElectionInfo?> GetQueenElectionInfoAsync(CancellationToken cancellationToken = default)
        {
            // Reads the one queen_bee_data entry and shapes it into a QueenElectionInfo. The
            // result is null when the entry is absent or names no queen.
            try
            {
                // Get queen bee data from cache
                var queenData = _cacheService.Get<Dictionary<string, object>>("queen_bee_data");
                if (queenData == null)
                {
                    return null;
                }

                // A missing current_queen key or a null value both become an empty string, which
                // the check below treats as no queen.
                var queenHash = queenData.GetValueOrDefault("current_queen", "")?.ToString() ?? "";
                // Read through their text, since the file and SQLite caches give the values back
                // as JsonElement and the Redis cache gives a long rather than an int.
                var amIQueen = bool.TryParse(queenData.GetValueOrDefault("am_i_queen", false)?.ToString(), out var amI) && amI;
                // A missing or unparseable hive_size becomes 0, and am_i_queen above likewise
                // falls back to false. bool.TryParse ignores case, so both "true" and "True"
                // count.
                var hiveSize = int.TryParse(queenData.GetValueOrDefault("hive_size", 0)?.ToString(), out var size) ? size : 0;

                // "NONE" is treated as the marker for no elected queen, in the same way as an
                // empty value.
                if (string.IsNullOrEmpty(queenHash) || queenHash == "NONE")
                {
                    return null;
                }

                // Get queen coronation timestamp
                var queenCoronationKey = $"queen_coronation_{queenHash}";
                // When no coronation time is stored, ElectedAt falls back to the current UTC time,
                // so it then shows when this call ran rather than when the queen was elected.
                var coronationTime = _cacheService.Get<DateTime?>(queenCoronationKey) ?? DateTime.UtcNow;

                // Get queen info
                var queenName = await GetAgentNameAsync(queenHash);

                // HiveId is this client's own CurrentHiveId, not one derived from the queen's
                // address. QueenScore and ElectionMethod are fixed values, and ElectionData is a
                // new dictionary holding the same value objects.
                var electionInfo = new QueenElectionInfo
                {
                    QueenHash = queenHash,
                    QueenName = queenName,
                    HiveId = CurrentHiveId ?? "unknown-hive",
                    ElectedAt = coronationTime,
                    HiveSizeAtElection = hiveSize,
                    AmIQueen = amIQueen,
                    QueenScore = 0,
                    ElectionMethod = "Performance-Based",
                    ElectionData = queenData.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
                };

                return electionInfo;
            }
            catch (Exception ex)
            {
                LogError("Error getting queen election info", ex);
                return null;
            }
        }

        /// <summary>
        /// Check if the current agent is the queen bee
        /// </summary>
        public async Task<bool> IsCurrentAgentQueenAsync(CancellationToken cancellationToken = default)
        {
            // Relies only on the cached am_i_queen flag and does not compare the queen hash with
            // CurrentAgentHash. No queen data gives false.
            try
            {
                var queenInfo = await GetQueenElectionInfoAsync(cancellationToken);
                return queenInfo?.AmIQueen == true;
            }
            catch (Exception ex)
            {
                LogError("Error checking if current agent is queen", ex);
                return false;
            }
        }

        /// <summary>
        /// Get the queen bee information for the current hive
        /// </summary>
        public async Task<HiveAgentInfo?> GetCurrentQueenAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var queenInfo = await GetQueenElectionInfoAsync(cancellationToken);
                // A null queenInfo makes IsNullOrEmpty true and returns null. Otherwise the queen
                // is looked up like any agent, in the discovery map first and then through the
                // agent_info_ fallback.
                return string.IsNullOrEmpty(queenInfo?.QueenHash) ? null : await GetAgentInfoAsync(queenInfo.QueenHash, cancellationToken);
            }
            catch (Exception ex)
            {
                LogError("Error getting current queen", ex);
                return null;
            }
        }

        #endregion

        #region Agent Information

        /// <summary>
        /// Get information about all agents in a specific hive
        /// </summary>
        public async Task<List<HiveAgentInfo>> GetHiveAgentsAsync(string hiveId, CancellationToken cancellationToken = default)
        {
            try
            {
                // Resolves the hive first, then looks each member hash up again through
                // GetAgentInfoAsync. That means a second read of the cache, and members that
                // vanish between the two reads are skipped.
                var hive = await GetHiveAsync(hiveId, cancellationToken);
                if (hive == null)
                {
                    return new List<HiveAgentInfo>();
                }

                var agents = new List<HiveAgentInfo>();
                foreach (var agentHash in hive.AgentHashes)
                {
                    var agentInfo = await GetAgentInfoAsync(agentHash, cancellationToken);
                    if (agentInfo != null)
                    {
                        agents.Add(agentInfo);
                    }
                }

                return agents;
            }
            catch (Exception ex)
            {
                LogError($"Error getting agents for hive {hiveId}", ex);
                return new List<HiveAgentInfo>();
            }
        }

        /// <summary>
        /// Get information about all agents in the current hive
        /// </summary>
        public async Task<List<HiveAgentInfo>> GetCurrentHiveAgentsAsync(CancellationToken cancellationToken = default)
        {
            // Uses the same lazy retry as GetCurrentHiveAsync. This method has no try block of its
            // own, but both methods it calls catch their errors.
            if (string.IsNullOrEmpty(CurrentHiveId))
            {
                await InitializeCurrentHiveIdAsync();
            }

            return string.IsNullOrEmpty(CurrentHiveId) ? new List<HiveAgentInfo>() : await GetHiveAgentsAsync(CurrentHiveId, cancellationToken);
        }

        public Task<HiveAgentInfo?> GetAgentInfoAsync(string agentHash, CancellationToken cancellationToken = default)
        {
            // Runs synchronously and wraps its result in a completed task. The discovery map takes
            // priority over any agent_info_ entry for the same hash.
            try
            {
                // Try UDP discovered agents first (most accurate)
                var udpDiscoveredAgents = _cacheService.Get<Dictionary<string, Dictionary<string, string>>>("udp_discovered_agents");
                if (udpDiscoveredAgents?.TryGetValue(agentHash, out var agentData) == true)
                {
                    return Task.FromResult<HiveAgentInfo?>(CreateHiveAgentInfo(agentHash, agentData));
                }

                // Fallback: try other cached agent info
                var cacheKey = $"agent_info_{agentHash}";
                // Only the presence of the entry matters, because CreateHiveAgentInfoFromCache
                // ignores its content.
                var cachedInfo = _cacheService.Get<object>(cacheKey); // Generic fallback
                if (cachedInfo != null)
                {
                    return Task.FromResult<HiveAgentInfo?>(CreateHiveAgentInfoFromCache(agentHash, cachedInfo));
                }

                // Null means neither cache source knows the hash.
                return Task.FromResult<HiveAgentInfo?>(null);
            }
            catch (Exception ex)
            {
                LogError($"Error getting agent info for {agentHash}", ex);
                return Task.FromResult<HiveAgentInfo?>(null);
            }
        }

        #endregion

        #region Hive Statistics and Analytics

        /// <summary>
        /// Get comprehensive statistics about all known hives
        /// </summary>
        public async Task<HiveStatistics> GetHiveStatisticsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Statistics are computed over a single GetAllHivesAsync snapshot, so every figure
                // below comes from the same set of hives.
                var allHives = await GetAllHivesAsync(cancellationToken);
                
                var healthDistribution = new Dictionary<HiveHealthStatus, int>();
                // Every HiveHealthStatus value gets an entry, with zero for statuses that no hive
                // has, so consumers can index the map without checking for a key.
                foreach (HiveHealthStatus status in Enum.GetValues<HiveHealthStatus>())
                {
                    healthDistribution[status] = allHives.Count(h => h.HealthStatus == status);
                }

                // ActiveHives counts hives with at least one online agent. AverageHiveSize is
                // guarded because Average throws on an empty list.
                var statistics = new HiveStatistics
                {
                    TotalHives = allHives.Count,
                    ActiveHives = allHives.Count(h => h.ActiveAgentCount > 0),
                    TotalAgents = allHives.Sum(h => h.AgentCount),
                    OnlineAgents = allHives.Sum(h => h.ActiveAgentCount),
                    HivesWithQueens = allHives.Count(h => h.HasQueen),
                    AverageHiveSize = allHives.Count > 0 ? allHives.Average(h => h.AgentCount) : 0,
                    OverallHealth = CalculateOverallHealth(allHives),
                    HealthDistribution = healthDistribution,
                    CalculatedAt = DateTime.UtcNow,
                    Hives = allHives
                };

                return statistics;
            }
            catch (Exception ex)
            {
                LogError("Error getting hive statistics", ex);
                return new HiveStatistics();
            }
        }

        #endregion

        #region Filtering and Search

        /// <summary>
        /// Find hives by subnet pattern
        /// </summary>
        public async Task<List<HiveInfo>> FindHivesBySubnetAsync(string subnetPattern, CancellationToken cancellationToken = default)
        {
            try
            {
                var allHives = await GetAllHivesAsync(cancellationToken);
                // Matches against the simplified subnet text, ignoring case. A pattern such as
                // "192.168.1" therefore finds nothing, because every 192.168 address is stored as
                // "192.168.x".
                return allHives.Where(h => h.Subnet.Contains(subnetPattern, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            catch (Exception ex)
            {
                LogError($"Error finding hives by subnet pattern {subnetPattern}", ex);
                return new List<HiveInfo>();
            }
        }

        /// <summary>
        /// Find agents by health status across all hives
        /// </summary>
        public async Task<List<HiveAgentInfo>> GetAgentsByHealthStatusAsync(HiveHealthStatus healthStatus, CancellationToken cancellationToken = default)
        {
            try
            {
                // Filters on each hive's overall health, not each agent's. Every agent in a
                // matching hive is returned, online or not.
                var allHives = await GetAllHivesAsync(cancellationToken);
                var filteredHives = allHives.Where(h => h.HealthStatus == healthStatus);
                
                var agents = new List<HiveAgentInfo>();
                foreach (var hive in filteredHives)
                {
                    // Each matching hive is rebuilt by GetHiveAgentsAsync, which calls
                    // GetHiveAsync again and then reads each agent once more.
                    var hiveAgents = await GetHiveAgentsAsync(hive.HiveId, cancellationToken);
                    agents.AddRange(hiveAgents);
                }

                return agents;
            }
            catch (Exception ex)
            {
                LogError($"Error getting agents by health status {healthStatus}", ex);
                return new List<HiveAgentInfo>();
            }
        }

        #endregion

        #region Subscription Operations

        /// <summary>
        /// Subscribe to hive changes
        /// </summary>
        public async Task<bool> SubscribeToHiveChangesAsync(string hiveId, Func<HiveInfo, Task> onHiveChanged, CancellationToken cancellationToken = default)
        {
            LoggingHelper<HiveClient>.LogWarning("🐝 Hive change subscriptions not yet implemented");
            return await Task.FromResult(false);
        }

        /// <summary>
        /// Subscribe to queen changes
        /// </summary>
        public async Task<bool> SubscribeToQueenChangesAsync(Func<QueenElectionInfo, Task> onQueenChanged, CancellationToken cancellationToken = default)
        {
            LoggingHelper<HiveClient>.LogWarning("🐝 Queen change subscriptions not yet implemented");
            return await Task.FromResult(false);
        }

        #endregion

        #region Performance and Health

        /// <summary>
        /// Get hive performance metrics
        /// </summary>
        public async Task<Dictionary<string, object>> GetHivePerformanceMetricsAsync(string hiveId, CancellationToken cancellationToken = default)
        {
            try
            {
                // An unknown or empty hive gives an empty dictionary rather than zeroed metrics.
                var hiveInfo = await GetHiveAsync(hiveId, cancellationToken);
                if (hiveInfo == null)
                {
                    return new Dictionary<string, object>();
                }

                // Keys use snake_case strings. queen_hash is an empty string when there is no
                // queen, so the value is never null.
                return new Dictionary<string, object>
                {
                    ["hive_id"] = hiveId,
                    ["agent_count"] = hiveInfo.AgentCount,
                    ["active_agent_count"] = hiveInfo.ActiveAgentCount,
                    ["average_cpu_usage"] = hiveInfo.AverageCpuUsage,
                    ["average_memory_usage"] = hiveInfo.AverageMemoryUsage,
                    ["total_available_memory_mb"] = hiveInfo.TotalAvailableMemoryMB,
                    ["health_status"] = hiveInfo.HealthStatus.ToString(),
                    ["has_queen"] = hiveInfo.HasQueen,
                    ["queen_hash"] = hiveInfo.QueenHash ?? "",
                    ["last_updated"] = hiveInfo.LastUpdated
                };
            }
            catch (Exception ex)
            {
                LogError($"Error getting performance metrics for hive {hiveId}", ex);
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Test connectivity to the hive infrastructure
        /// </summary>
        public async Task<bool> TestConnectivityAsync(CancellationToken cancellationToken = default)
        {
            // Success only means the cache read did not throw. The value read is ignored, so a
            // missing entry still counts as connected.
            try
            {
                // Test cache connectivity
                var testResult = _cacheService.Get<object>("queen_bee_data");
                IsConnected = true;
                return await Task.FromResult(true);
            }
            catch (Exception ex)
            {
                IsConnected = false;
                LogError("Connectivity test failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Refresh all cached hive data
        /// </summary>
        public async Task RefreshHiveDataAsync(CancellationToken cancellationToken = default)
        {
            // Only re-derives CurrentHiveId and logs. No hive, agent or queen data is stored or
            // recomputed here.
            try
            {
                // Refresh current hive ID
                await InitializeCurrentHiveIdAsync();
                
                LoggingHelper<HiveClient>.LogInformation("🐝 Hive data refreshed");
            }
            catch (Exception ex)
            {
                LogError("Error refreshing hive data", ex);
            }
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Does all its work synchronously and returns a completed task on every path.
        /// CurrentHiveId is assigned only when this agent's ipAddress is found, so a previously
        /// found ID survives a later miss.
        /// </summary>
        private Task InitializeCurrentHiveIdAsync()
        {
            try
            {
                // Get current agent's hive information from discovered agents
                var udpDiscoveredAgents = _cacheService.Get<Dictionary<string, Dictionary<string, string>>>("udp_discovered_agents");
                
                // Works only when the discovery map contains this agent under its own hash and the
                // entry holds an ipAddress. Otherwise control falls through to the warning.
                if (udpDiscoveredAgents?.TryGetValue(_config.AgentHash, out var agentData) == true)
                {
                    if (agentData.TryGetValue("ipAddress", out var ipAddress))
                    {
                        CurrentHiveId = GenerateHiveId(GetSubnetFromIP(ipAddress));
                        return Task.CompletedTask;
                    }
                }

                // Fallback: try to get from agent info cache
                var cacheKey = $"agent_info_{_config.AgentHash}";
                var cachedInfo = _cacheService.Get<object>(cacheKey);
                
                LoggingHelper<HiveClient>.LogWarning($"🐝 Could not determine current hive ID for agent {_config.AgentHash.Substring(0, 8)}");
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Errors are reported but not thrown, so the fire-and-forget call in the
                // constructor and the timer tick never see an exception from here.
                LogError("Error initializing current hive ID", ex);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Turns one discovery-map entry into a HiveAgentInfo. Missing fields get placeholders:
        /// "Unknown" for the address, "Agent-" plus the first eight hash characters for the name,
        /// and an empty lastSeen.
        /// </summary>
        private HiveAgentInfo CreateHiveAgentInfo(string agentHash, Dictionary<string, string> agentData)
        {
            var ipAddress = agentData.GetValueOrDefault("ipAddress", "Unknown");
            var name = agentData.GetValueOrDefault("name", $"Agent-{agentHash.Substring(0, 8)}");
            var lastSeen = agentData.GetValueOrDefault("lastSeen", "");
            
            DateTime lastUpdated;
            // DateTime.TryParse uses the current culture. An empty or unreadable lastSeen is
            // replaced by the current time, which makes the agent count as online.
            if (!DateTime.TryParse(lastSeen, out lastUpdated))
            {
                lastUpdated = DateTime.UtcNow;
            }

            // An agent is online when lastSeen is less than ten minutes before now: seen 4 minutes
            // ago counts as online, 12 minutes ago does not. Metadata copies every raw string
            // field, and IsQueen is always false on this path.
            return new HiveAgentInfo
            {
                AgentHash = agentHash,
                Name = name,
                IpAddress = ipAddress,
                IsOnline = (DateTime.UtcNow - lastUpdated).TotalMinutes < 10, // Consider online if seen in last 10 minutes
                IsQueen = false, // Would need separate logic to determine queen status
                LastUpdated = lastUpdated,
                HiveId = GenerateHiveId(GetSubnetFromIP(ipAddress)),
                Metadata = agentData.ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value)
            };
        }

        /// <summary>
        /// The cached object is not inspected. The result always reports the agent as offline, with
        /// an unknown address and hive, and so never counts toward a real hive.
        /// </summary>
        private HiveAgentInfo CreateHiveAgentInfoFromCache(string agentHash, object cachedInfo)
        {
            // Simplified fallback - create basic agent info
            return new HiveAgentInfo
            {
                AgentHash = agentHash,
                Name = $"Agent-{agentHash.Substring(0, 8)}",
                IpAddress = "Unknown",
                IsOnline = false,
                LastUpdated = DateTime.UtcNow,
                HiveId = "unknown-hive"
            };
        }

        private async Task<string> GetAgentNameAsync(string agentHash)
        {
            try
            {
                // Goes through the same two-source lookup as GetAgentInfoAsync. The fallback name
                // is used when the agent is unknown or the lookup throws.
                var agentInfo = await GetAgentInfoAsync(agentHash);
                return agentInfo?.Name ?? $"Agent-{agentHash.Substring(0, 8)}";
            }
            catch
            {
                return $"Agent-{agentHash.Substring(0, 8)}";
            }
        }

        private string GetSubnetFromIP(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress) || ipAddress == "Unknown")
                return "Unknown";

            try
            {
                var parts = ipAddress.Split('.');
                // Text with fewer than two dots, such as a host name or a colon-separated IPv6
                // address, has fewer than three parts and maps to "Unknown".
                if (parts.Length >= 3)
                {
                    // Return first 3 octets as subnet (e.g., 10.20.30.x)
                    var subnet = $"{parts[0]}.{parts[1]}.{parts[2]}";
                    
                    // Simplify common subnets
                    if (parts[0] == "10" && parts[1] == "20")
                        return "10.20.x";
                    else if (parts[0] == "192" && parts[1] == "168")
                        return "192.168.x"; // Local subnet
                    else if (parts[0] == "10")
                        return $"10.{parts[1]}.x"; // Other 10.x.x.x subnets
                    
                    return subnet;
                }
                return "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Dots become hyphens, so "10.20.x" becomes "hive-10-20-x". "Unknown" maps to the fixed ID
        /// "unknown-hive".
        /// </summary>
        private string GenerateHiveId(string subnet)
        {
            if (subnet == "Unknown")
                return "unknown-hive";

            // Convert subnet to hive ID format
            return $"hive-{subnet.Replace(".", "-")}";
        }

        /// <summary>
        /// The inverse of GenerateHiveId: "hive-10-20-x" gives "10.20.x". "unknown-hive" does not
        /// start with "hive-" and so gives "Unknown".
        /// </summary>
        private string GetSubnetFromHiveId(string hiveId)
        {
            if (hiveId.StartsWith("hive-"))
            {
                return hiveId.Substring(5).Replace("-", ".");
            }
            return "Unknown";
        }

        private string GetFriendlyHiveName(string subnet)
        {
            if (subnet == "Unknown")
                return "Unknown Hive";

            return $"HIVE {subnet}";
        }

        /// <summary>
        /// Health is the share of online agents. For example 8 of 10 online gives 0.8 and so Good,
        /// 5 of 10 gives Degraded, 1 of 10 gives Unstable, and none online gives Critical.
        /// </summary>
        private HiveHealthStatus CalculateHiveHealth(List<HiveAgentInfo> agents)
        {
            // An empty list is Critical, the same as a hive with no one online.
            if (agents.Count == 0)
                return HiveHealthStatus.Critical;

            var onlineAgents = agents.Count(a => a.IsOnline);
            var healthyAgents = onlineAgents; // All online agents are considered healthy

            var healthRatio = (double)healthyAgents / agents.Count;

            if (healthRatio >= 0.9) return HiveHealthStatus.Excellent;
            if (healthRatio >= 0.7) return HiveHealthStatus.Good;
            if (healthRatio >= 0.5) return HiveHealthStatus.Degraded;
            if (healthRatio > 0) return HiveHealthStatus.Unstable;
            
            return HiveHealthStatus.Critical;
        }

        private double CalculateAverageMemoryUsage(List<HiveAgentInfo> agents)
        {
            // Only online agents reporting some available memory are counted. With none, the
            // result is 0 rather than a division by zero.
            var onlineAgents = agents.Where(a => a.IsOnline && a.AvailableMemoryMB > 0).ToList();
            if (onlineAgents.Count == 0) return 0.0;

            // Each agent's percentage is used / (available + used) × 100, and the percentages are
            // averaged without weighting. For example, 3000 MB used and 1000 MB available gives
            // 75.
            return onlineAgents.Average(a => 
            {
                var totalMemory = a.AvailableMemoryMB + a.UsedMemoryMB;
                return totalMemory > 0 ? (double)a.UsedMemoryMB / totalMemory * 100.0 : 0.0;
            });
        }

        /// <summary>
        /// Averages the numeric values of the hive statuses and casts the rounded mean back to the
        /// enum, so the result depends on how HiveHealthStatus numbers its members. Math.Round
        /// rounds halves to even by default: 1.5 gives 2 and 2.5 gives 2.
        /// </summary>
        private HiveHealthStatus CalculateOverallHealth(List<HiveInfo> hives)
        {
            // No hives gives Unknown rather than a value computed from an empty average.
            if (hives.Count == 0)
                return HiveHealthStatus.Unknown;

            var healthStatuses = hives.Select(h => (int)h.HealthStatus).ToList();
            var averageHealth = healthStatuses.Average();
            
            return (HiveHealthStatus)Math.Round(averageHealth);
        }

        private void LogError(string message, Exception? ex = null)
        {
            // Only the exception's Message is logged, not its stack trace. The full exception
            // reaches Error handlers through the event args.
            var fullMessage = ex != null ? $"{message}: {ex.Message}" : message;
            LoggingHelper<HiveClient>.LogError(fullMessage);
            
            // Handlers run synchronously before the failing method returns its fallback value.
            Error?.Invoke(this, new HiveErrorEventArgs
            {
                ErrorMessage = fullMessage,
                Exception = ex
            });
        }

        #endregion

        #region Local Hive Access Implementation

        /// <summary>
        /// Get local hive client for agent-specific operations
        /// </summary>
        public ILocalHiveClient GetLocalHiveClient()
        {
            // The first call creates a LocalHiveClient sharing this client's cache and agent hash.
            // Lazy<T> built from a factory is thread-safe by default, so concurrent first calls
            // still get one instance.
            return _localHiveClient.Value;
        }

        #endregion

        #region Queen-to-Queen Communication Support

        /// <summary>
        /// Get all queen hashes across all known hives (for queen multicast communication)
        /// </summary>
        public Task<List<string>> GetAllQueenHashesAsync(CancellationToken cancellationToken = default)
        {
            // Collects queen hashes from three cache sources in order. List.Contains removes
            // duplicates while keeping the order in which hashes were first found.
            try
            {
                var queenHashes = new List<string>();

                // Method 1: Get current queen from queen_bee_data
                var queenData = _cacheService.Get<Dictionary<string, object>>("queen_bee_data");
                if (queenData?.TryGetValue("current_queen", out var currentQueenObj) == true)
                {
                    var currentQueen = currentQueenObj?.ToString();
                    if (!string.IsNullOrEmpty(currentQueen) && !queenHashes.Contains(currentQueen))
                    {
                        queenHashes.Add(currentQueen);
                    }
                }

                // Method 2: Get queens from regional_hive_statuses
                var regionalStatuses = _cacheService.Get<Dictionary<string, object>>("regional_hive_statuses");
                if (regionalStatuses != null)
                {
                    foreach (var kvp in regionalStatuses)
                    {
                        // The pattern match accepts only values that are exactly a
                        // Dictionary<string, object>. Regional entries stored in any other shape
                        // are skipped.
                        if (kvp.Value is Dictionary<string, object> hiveInfo)
                        {
                            if (hiveInfo.TryGetValue("queen_hash", out var queenHashObj))
                            {
                                var queenHash = queenHashObj?.ToString();
                                if (!string.IsNullOrEmpty(queenHash) && !queenHashes.Contains(queenHash))
                                {
                                    queenHashes.Add(queenHash);
                                }
                            }
                        }
                    }
                }

                // Method 3: Get queens from agent_info cache (agents that are queens)
                var allCachedKeys = _cacheService.GetCachedQueries();
                // Agent hashes are the key suffixes after agent_info_, taken from the key list
                // GetCachedQueries returns.
                var agentInfoKeys = allCachedKeys.Where(k => k.StartsWith("agent_info_")).ToList();
                
                foreach (var key in agentInfoKeys)
                {
                    // Each key gets its own try, so one unreadable entry only logs a warning, and
                    // nothing is logged when no ILogger was supplied.
                    try
                    {
                        var agentInfo = _cacheService.Get<Dictionary<string, object>>(key);
                        if (agentInfo?.TryGetValue("is_queen", out var isQueenObj) == true)
                        {
                            // The flag is read as text so that boolean values in either case, and
                            // values of other runtime types, are handled by the same parse.
                            if (bool.TryParse(isQueenObj?.ToString(), out bool isQueen) && isQueen)
                            {
                                var agentHash = key.Substring("agent_info_".Length);
                                if (!string.IsNullOrEmpty(agentHash) && !queenHashes.Contains(agentHash))
                                {
                                    queenHashes.Add(agentHash);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, $"Error checking agent info {key} for queen status");
                    }
                }

                LoggingHelper<HiveClient>.LogInformation($"🐝👑 Found {queenHashes.Count} queen agents");
                return Task.FromResult(queenHashes);
            }
            catch (Exception ex)
            {
                LogError("Error getting all queen hashes", ex);
                return Task.FromResult(new List<string>());
            }
        }

        /// <summary>
        /// Get all known agent hashes across all hives and contexts
        /// </summary>
        public Task<List<string>> GetAllKnownAgentHashesAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The set removes duplicates across all three sources, and the returned list
                // follows no defined order.
                var agentHashes = new HashSet<string>(); // Use HashSet to avoid duplicates

                // Method 1: Get all agents from UDP discovered agents cache (primary source - global visibility)
                var udpDiscoveredAgents = _cacheService.Get<Dictionary<string, Dictionary<string, string>>>("udp_discovered_agents");
                if (udpDiscoveredAgents != null)
                {
                    foreach (var hash in udpDiscoveredAgents.Keys)
                    {
                        agentHashes.Add(hash);
                    }
                }

                // Method 2: Get agents from individual agent_info_ cache entries (secondary source)
                var allCachedKeys = _cacheService.GetCachedQueries();
                var agentInfoKeys = allCachedKeys.Where(k => k.StartsWith("agent_info_")).ToList();
                
                foreach (var key in agentInfoKeys)
                {
                    // The hash is the key suffix. A bare "agent_info_" key leaves an empty string,
                    // which the check skips.
                    var agentHash = key.Substring("agent_info_".Length);
                    if (!string.IsNullOrEmpty(agentHash))
                    {
                        agentHashes.Add(agentHash);
                    }
                }

                // Method 3: Get agents from global registry (cross-context sync)
                try
                {
                    // Scans the same key list already read above for the global_agent_ prefix,
                    // under its own try so a failure here keeps the hashes already gathered.
                    var globalAgentKeys = allCachedKeys.Where(k => k.StartsWith("global_agent_")).ToList();
                    foreach (var key in globalAgentKeys)
                    {
                        var agentHash = key.Substring("global_agent_".Length);
                        if (!string.IsNullOrEmpty(agentHash))
                        {
                            agentHashes.Add(agentHash);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The global registry may not be accessible - this is OK
                    _logger?.LogDebug(ex, "Could not access global registry keys (may not be using Redis)");
                }

                var resultList = agentHashes.ToList();
                LoggingHelper<HiveClient>.LogInformation($"🐝🔍 Found {resultList.Count} known agents");
                
                return Task.FromResult(resultList);
            }
            catch (Exception ex)
            {
                LogError("Error getting all known agent hashes", ex);
                return Task.FromResult(new List<string>());
            }
        }

        #endregion

        /// <summary>
        /// Timer.Dispose does not wait for a callback already running, so a refresh can still
        /// finish after this returns. The local client is disposed only if it was created, so
        /// Dispose never creates it.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _refreshTimer?.Dispose();
                
                // Dispose local hive client if it was created
                if (_localHiveClient.IsValueCreated)
                {
                    _localHiveClient.Value?.Dispose();
                }
                
                _disposed = true;
                LoggingHelper<HiveClient>.LogInformation("🐝 HiveClient disposed");
            }
        }
    }
}
