/*
 * Answers a remote caller's hive status request with one JSON snapshot built entirely from cached
 * values and the host environment. Tick runs the work on a pool task. It reads agent rosters and
 * system metrics from the cache and derives totals and a health label through CalculateHiveHealth.
 * When the cache holds the hive logging dictionary, it copies that dictionary's fields into a
 * nested HiveLogging object with a fallback per field. The indented JSON, or a short error object
 * if anything throws, goes to the caller hash given at construction, and the finally block clears
 * IsRunning and signals ExitEvent.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Network.WebSocket;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Agent.Runtime.Commands;

public class GetHiveStatusCommand : BaseRealtimeCommand
{
    /// <summary>
    /// Hash of the requester; both the success and the error reply are addressed to it.
    /// </summary>
    private readonly string _callerHash;
    /// <summary>
    /// Echoed back as the Agent field of the response; nothing else here reads it.
    /// </summary>
    private readonly string _agentHash;
    /// <summary>
    /// Source of every cached figure in the response; the command only reads from it and never
    /// writes.
    /// </summary>
    private readonly ICacheService _cacheService;

    /// <summary>
    /// Nothing is validated here: a null cacheService only surfaces at the first cache read inside
    /// Tick's try block, where it is turned into the error reply.
    /// </summary>
    public GetHiveStatusCommand(string callerHash, string agentHash, ICacheService cacheService)
    {
        _callerHash = callerHash;
        _agentHash = agentHash;
        _cacheService = cacheService;
        CallingAgentHash = callerHash;
        Name = nameof(GetHiveStatusCommand);
        CancellationTokenSource = new System.Threading.CancellationTokenSource();
        CancellationToken = CancellationTokenSource.Token;
    }

    /// <summary>
    /// The work runs on a thread-pool task; if the token is cancelled before that task starts, the
    /// delegate never runs, so no reply is sent and ExitEvent is not set.
    /// </summary>
    public override Task Tick()
    {
        return Task.Run(() =>
        {
            // IsRunning is set inside the delegate, so it only turns true once the pool actually
            // starts the work.
            IsRunning = true;

            try
            {
                LoggingHelper<GetHiveStatusCommand>.LogInformation("👑📊 Processing comprehensive hive status request from regional scout: " + _callerHash, true);

                // The Hive field is the host's machine name, not a value taken from the cache.
                var agentName = Environment.MachineName;
                var agentHash = _agentHash;

                // ENHANCED: Get comprehensive data from QueenHiveLoggingFragment cache
                var hiveLogging = _cacheService.Get<Dictionary<string, object>>("queen_hive_logging_activity");

                // Get basic agent counts for backwards compatibility
                var connectedAgents = _cacheService.Get<Dictionary<string, object>>("connected_agents") ?? new Dictionary<string, object>();
                // When the cache gives null for a roster, an empty one stands in, so the counts
                // below never dereference null.
                var discoveredAgents = _cacheService.Get<List<string>>("discovered_agents") ?? new List<string>();
                var networkAgents = _cacheService.Get<Dictionary<string, object>>("network_agents") ?? new Dictionary<string, object>();
                var hiveMembers = _cacheService.Get<List<string>>("hive_members") ?? new List<string>();

                // Calculate hive totals
                var totalAgents = Math.Max(discoveredAgents.Count, Math.Max(networkAgents.Count, hiveMembers.Count));
                // totalAgents (set just above) is the largest of the three roster counts, not
                // their sum: discovered 3, network 5, members 4 gives 5. Active agents come only
                // from connected_agents, a separate source, so the active count can exceed that
                // total.
                var totalActiveAgents = connectedAgents.Count;
                var healthyAgents = connectedAgents.Count; // Assume connected = healthy for now

                // Get system metrics from cache if available
                var systemCpu = _cacheService.Get<double>("system_cpu_usage");
                // Metrics are used as the cache returns them; they feed the health label and are
                // rounded to two places in the response, so 45.678 is sent as 45.68.
                var systemMemory = _cacheService.Get<double>("system_memory_usage");
                var systemDisk = _cacheService.Get<double>("system_disk_usage");
                // The label weighs only counts, CPU and memory; disk usage and latency are
                // reported but play no part in it.
                var hiveHealth = CalculateHiveHealth(totalAgents, totalActiveAgents, systemCpu, systemMemory);

                // Get last activity timestamps if available
                var lastActivity = _cacheService.Get<DateTime>("last_agent_activity");
                // LastActivity and QueryTime are written with the round-trip "O" format, an ISO
                // 8601 string with fractional seconds; QueryTime is the UTC moment the reply is
                // built.
                var averageLatency = _cacheService.Get<double>("average_network_latency");

                // Build comprehensive hive status response
                var responseObj = new
                {
                    // Basic hive information
                    Success = true,
                    Hive = agentName,
                    Agent = agentHash,
                    TotalAgents = totalAgents,
                    TotalActiveAgents = totalActiveAgents,
                    HealthyAgents = healthyAgents,
                    HiveHealth = hiveHealth,
                    SystemCpu = Math.Round(systemCpu, 2),
                    SystemMemory = Math.Round(systemMemory, 2),
                    SystemDisk = Math.Round(systemDisk, 2),
                    AverageNetworkLatency = Math.Round(averageLatency, 2),
                    LastActivity = lastActivity.ToString("O"),
                    QueryTime = DateTime.UtcNow.ToString("O"),
                    Region = Environment.GetEnvironmentVariable("AGENT_REGION") ?? "Unknown",
                    AgentVersion = "2.1.0",

                    // ENHANCED: Comprehensive QueenHiveLoggingFragment data
                    HiveLogging = hiveLogging != null ? new
                    {
                        // Hive identification
                        HiveId = hiveLogging.GetValueOrDefault("hive_id", "Unknown"),
                        QueenHash = hiveLogging.GetValueOrDefault("queen_hash", "Unknown"),
                        LoggedAt = hiveLogging.GetValueOrDefault("logged_at", DateTime.UtcNow).ToString(),

                        // Agent tracking and hive management
                        AgentCount = hiveLogging.GetValueOrDefault("agent_count", 0),
                        HealthyAgents = hiveLogging.GetValueOrDefault("healthy_agents", 0),
                        AgentHashes = hiveLogging.GetValueOrDefault("agent_hashes", new List<string>()),

                        // Job management and queen service integration
                        HiveJobs = hiveLogging.GetValueOrDefault("hive_jobs", new Dictionary<string, object>()),
                        TotalHiveJobs = hiveLogging.GetValueOrDefault("total_hive_jobs", 0),
                        FailedJobQueries = hiveLogging.GetValueOrDefault("failed_job_queries", 0),

                        // Company/site information and registration tracking
                        HiveCompanySiteInfo = hiveLogging.GetValueOrDefault("hive_company_site_info", new Dictionary<string, object>()),
                        UniqueCompanies = hiveLogging.GetValueOrDefault("unique_companies", new List<object>()),
                        UniqueSites = hiveLogging.GetValueOrDefault("unique_sites", new List<object>()),
                        TotalCompanySiteQueries = hiveLogging.GetValueOrDefault("total_company_site_queries", 0),
                        FailedCompanySiteQueries = hiveLogging.GetValueOrDefault("failed_company_site_queries", 0),

                        // System performance monitoring and optimization
                        HiveSystemMetrics = hiveLogging.GetValueOrDefault("hive_system_metrics", new Dictionary<string, object>()),
                        AverageMemoryUsage = hiveLogging.GetValueOrDefault("average_memory_usage_percent", 0.0),
                        AverageUptime = hiveLogging.GetValueOrDefault("average_uptime_hours", 0.0),
                        TotalVolumes = hiveLogging.GetValueOrDefault("total_volume_count", 0),
                        HealthyPerformanceAgents = hiveLogging.GetValueOrDefault("healthy_agents_count", 0),
                        HiveSystemHealth = hiveLogging.GetValueOrDefault("hive_system_health", "Unknown"),
                        TotalSystemMetricsQueries = hiveLogging.GetValueOrDefault("total_system_metrics_queries", 0),
                        FailedSystemMetricsQueries = hiveLogging.GetValueOrDefault("failed_system_metrics_queries", 0),

                        // Agent version tracking and hive compliance monitoring
                        HiveVersionInfo = hiveLogging.GetValueOrDefault("hive_version_info", new Dictionary<string, object>()),
                        PublishedAgentVersion = hiveLogging.GetValueOrDefault("published_agent_version", "Unknown"),
                        OutdatedAgentsCount = hiveLogging.GetValueOrDefault("outdated_agents_count", 0),
                        UpToDateAgentsCount = hiveLogging.GetValueOrDefault("up_to_date_agents_count", 0),
                        NewerThanPublishedAgentsCount = hiveLogging.GetValueOrDefault("newer_than_published_agents_count", 0),
                        VersionComplianceStatus = hiveLogging.GetValueOrDefault("version_compliance_status", "Unknown"),
                        TotalVersionQueries = hiveLogging.GetValueOrDefault("total_version_queries", 0),
                        FailedVersionQueries = hiveLogging.GetValueOrDefault("failed_version_queries", 0),

                        // Agent productivity tracking and hive efficiency monitoring
                        HiveProductivityInfo = hiveLogging.GetValueOrDefault("hive_productivity_info", new Dictionary<string, object>()),
                        TotalJobsAssigned = hiveLogging.GetValueOrDefault("total_jobs_assigned", 0),
                        AverageJobsPerAgent = hiveLogging.GetValueOrDefault("average_jobs_per_agent", 0.0),
                        AverageProductivityUptime = hiveLogging.GetValueOrDefault("average_productivity_uptime_hours", 0.0),
                        HighlyProductiveAgentsCount = hiveLogging.GetValueOrDefault("highly_productive_agents_count", 0),
                        LazyAgentsCount = hiveLogging.GetValueOrDefault("lazy_agents_count", 0),
                        MostProductiveAgents = hiveLogging.GetValueOrDefault("most_productive_agents", new List<string>()),
                        LazyAgents = hiveLogging.GetValueOrDefault("lazy_agents", new List<string>()),
                        HiveProductivityStatus = hiveLogging.GetValueOrDefault("hive_productivity_status", "Unknown"),
                        TotalProductivityQueries = hiveLogging.GetValueOrDefault("total_productivity_queries", 0),
                        FailedProductivityQueries = hiveLogging.GetValueOrDefault("failed_productivity_queries", 0)
                    } : null,

                    // Log availability indicators
                    HasHiveLogging = hiveLogging != null,
                    DataSource = hiveLogging != null ? "QueenHiveLoggingFragment" : "BasicCache"
                };

                // Serialize and send response
                var jsonResponse = JsonConvert.SerializeObject(responseObj, Formatting.Indented);

                // Without the hive logging dictionary the payload still goes out, with HiveLogging
                // null, HasHiveLogging false and DataSource BasicCache.
                LoggingHelper<GetHiveStatusCommand>.LogInformation($"👑✅ Comprehensive hive status prepared: {agentName} - {totalAgents} agents ({totalActiveAgents} active) - Health: {hiveHealth}", true);
                // The data source here is chosen by the same null test as the DataSource field, so
                // the log line and the payload agree.
                LoggingHelper<GetHiveStatusCommand>.LogInformation("📡 Sending comprehensive hive status response to caller: " + _callerHash + " - Data source: " + (hiveLogging != null ? "QueenHiveLoggingFragment" : "BasicCache"), true);

                SendResultToCaller(jsonResponse, _callerHash);
            }
            catch (Exception ex)
            {
                // Any exception above, including a failing cache read, ends here; only its message
                // is logged and returned, not the stack trace.
                LoggingHelper<GetHiveStatusCommand>.LogError("👑❌ Error processing comprehensive hive status request: " + ex.Message, true);

                // The error reply carries just Success false, the message and a timestamp, with
                // none of the partial data gathered before the failure.
                var errorResponse = new
                {
                    Success = false,
                    Error = ex.Message,
                    QueryTime = DateTime.UtcNow.ToString("O")
                };

                // Serialized without indentation, unlike the success payload.
                var errorJson = JsonConvert.SerializeObject(errorResponse);
                SendResultToCaller(errorJson, _callerHash);
            }
            finally
            {
                // Runs after either reply, so IsRunning is cleared and ExitEvent signalled even
                // when the request failed.
                IsRunning = false;
                LoggingHelper<GetHiveStatusCommand>.LogInformation("👑🏁 Comprehensive hive status operation completed.", true);
                ExitEvent?.Set();
            }
        }, CancellationToken ?? CancellationTokenSource?.Token ?? default);
    }

    /// <summary>
    /// Checks bands from best to worst and returns the first one met. Example: 10 agents with 8
    /// active gives 0.8; with CPU 50 and memory 60 it fails the 0.9 test for Excellent and returns
    /// Good, while CPU 92 with the same ratio and memory drops it to Fair.
    /// </summary>
    private string CalculateHiveHealth(int totalAgents, int activeAgents, double cpuUsage, double memoryUsage)
    {
        try
        {
            // With no known agents the ratio is zero, so the result is Critical whatever the load;
            // a ratio above 1 passes every ratio test.
            var activePercentage = totalAgents > 0 ? (double)activeAgents / totalAgents : 0.0;

            // Below a ratio of 0.5, or with CPU or memory at 95 or more, load stops mattering and
            // the ratio alone picks Poor (at least 0.3) or Critical.
            if (activePercentage >= 0.9 && cpuUsage < 80.0 && memoryUsage < 80.0)
                return "Excellent";
            else if (activePercentage >= 0.7 && cpuUsage < 90.0 && memoryUsage < 90.0)
                return "Good";
            else if (activePercentage >= 0.5 && cpuUsage < 95.0 && memoryUsage < 95.0)
                return "Fair";
            else if (activePercentage >= 0.3)
                return "Poor";
            else
                return "Critical";
        }
        catch
        {
            // Any exception during the calculation yields Unknown rather than failing the whole
            // status reply.
            return "Unknown";
        }
    }
}
