/*
 * Gathers a fixed set of hive-related entries from the local cache, plus every agent_info_ entry
 * it can find, and sends them with summary statistics as JSON to the caller. Tick does all of this
 * synchronously and returns an already completed task. Named lookups go into hive_cache_data only
 * when present. The extra agent scan lists files when the cache is file-backed and otherwise walks
 * the cache's query keys; a scan failure is recorded as agent_scan_error instead of failing the
 * reply. Serialization goes through JsonElementConverter.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Network.WebSocket;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Agent.Runtime.Commands;

/// <summary>
/// Command handler for retrieving local hive's resident cache
/// This captures the local hive cache and returns it to the caller
/// </summary>
public class GetLocalHiveCacheCommand : BaseRealtimeCommand
{
    private readonly string _callerHash;
    /// <summary>
    /// Supplied as targetAgentHash; it selects the agent_info_ key read first and is echoed in both
    /// replies.
    /// </summary>
    private readonly string _agentHash;
    private readonly ICacheService _cacheService;

    public GetLocalHiveCacheCommand(string callerHash, string targetAgentHash, ICacheService cacheService)
    {
        _callerHash = callerHash;
        _agentHash = targetAgentHash;
        // A null cache is rejected here, so Tick never has to handle one.
        _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
        CallingAgentHash = callerHash;
        Name = nameof(GetLocalHiveCacheCommand);
        CancellationTokenSource = new CancellationTokenSource();
        CancellationToken = CancellationTokenSource.Token;
    }

    /// <summary>
    /// Runs on the calling thread: by the time the completed task is returned, the reply or the
    /// error reply has already been sent.
    /// </summary>
    public override Task Tick()
    {
        IsRunning = true;
        
        try
        {
            LoggingHelper<GetLocalHiveCacheCommand>.LogInformation(
                $"🐝📁 Processing local hive cache request from: {_callerHash}", true);

            // Top-level envelope; cache_type records the runtime class name of the cache, whose
            // type decides below how extra agent entries are found.
            var hiveCacheData = new Dictionary<string, object>
            {
                ["success"] = true,
                ["agent_hash"] = _agentHash,
                ["timestamp"] = DateTime.UtcNow,
                ["cache_type"] = _cacheService.GetType().Name
            };

            // Get key hive-related cache data
            var resultData = new Dictionary<string, object>();
            
            // Local agent information
            var agentInfoKey = $"agent_info_{_agentHash}";
            // Each named lookup is added only when non-null, so absent keys are left out rather
            // than sent as null.
            var agentInfo = _cacheService.Get<object>(agentInfoKey);
            if (agentInfo != null)
            {
                resultData["agent_info"] = agentInfo;
            }

            // Queen Bee data if available
            var queenBeeData = _cacheService.Get<object>("queen_bee_data");
            if (queenBeeData != null)
            {
                resultData["queen_bee_data"] = queenBeeData;
            }

            // Current hive status
            var hiveStatus = _cacheService.Get<object>("hive_status_current");
            if (hiveStatus != null)
            {
                resultData["hive_status_current"] = hiveStatus;
            }

            // UDP discovered agents
            var udpAgents = _cacheService.Get<object>("udp_discovered_agents");
            if (udpAgents != null)
            {
                resultData["udp_discovered_agents"] = udpAgents;
            }

            // Regional hive statuses
            var regionalStatuses = _cacheService.Get<object>("regional_hive_statuses");
            if (regionalStatuses != null)
            {
                resultData["regional_hive_statuses"] = regionalStatuses;
            }

            // Search for additional agent_info_ entries
            var additionalAgentData = new Dictionary<string, object>();
            
            // We'll try to scan for other agent info cache entries
            if (_cacheService is FileCacheService fileCache)
            {
                // A failure while listing files is stored as agent_scan_error, and the reply still
                // goes out with whatever was collected.
                try
                {
                    // Get all cache files in the cache directory
                    var cacheDir = fileCache.GetCacheDirectoryStats().CacheDirectory;
                    // The directory comes from the cache's own stats, so the scan looks wherever
                    // that cache keeps its files.
                    if (Directory.Exists(cacheDir))
                    {
                        var cacheFiles = Directory.GetFiles(cacheDir, "agent_info_*.cache");
                        foreach (var file in cacheFiles)
                        {
                            // The file name without .cache is used as the cache key, so an entry
                            // is found only if its file is named after its key.
                            var fileName = Path.GetFileNameWithoutExtension(file);
                            // StartsWith without a comparison argument is case-sensitive, while
                            // the file pattern may match regardless of case, so only names with
                            // the exact lowercase prefix pass.
                            if (fileName.StartsWith("agent_info_"))
                            {
                                // The local agent's own entry, already stored as agent_info, is
                                // picked up here too and appears again under all_agent_info.
                                var agentData = _cacheService.Get<object>(fileName);
                                if (agentData != null)
                                {
                                    additionalAgentData[fileName] = agentData;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    resultData["agent_scan_error"] = ex.Message;
                }
            }
            else
            {
                // For other cache implementations, try to get cached queries
                try
                {
                    // Other caches expose their keys through GetCachedQueries, filtered by the
                    // same prefix test.
                    var cachedQueries = _cacheService.GetCachedQueries();
                    foreach (var key in cachedQueries)
                    {
                        if (key.StartsWith("agent_info_"))
                        {
                            var agentData = _cacheService.Get<object>(key);
                            if (agentData != null)
                            {
                                additionalAgentData[key] = agentData;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    resultData["agent_scan_error"] = ex.Message;
                }
            }

            // all_agent_info is omitted when the scan found nothing, rather than sent empty.
            if (additionalAgentData.Count > 0)
            {
                resultData["all_agent_info"] = additionalAgentData;
            }

            // Add cache statistics
            var cacheStats = new Dictionary<string, object>
            {
                ["total_hive_keys"] = resultData.Count,
                ["agent_info_count"] = additionalAgentData.Count,
                ["has_queen_data"] = queenBeeData != null,
                ["has_hive_status"] = hiveStatus != null,
                ["has_udp_agents"] = udpAgents != null
            };

            // The statistics counted just above include all_agent_info and agent_scan_error among
            // the keys: agent_info and queen_bee_data plus a successful scan give total_hive_keys
            // 3.
            hiveCacheData["hive_cache_data"] = resultData;
            hiveCacheData["statistics"] = cacheStats;

            // Serialize and send response
            var responseJson = JsonConvert.SerializeObject(hiveCacheData, new JsonElementConverter());
            
            // The logged length counts characters, not bytes.
            LoggingHelper<GetLocalHiveCacheCommand>.LogInformation(
                $"🐝📁 Sending local hive cache response to {_callerHash}: {responseJson.Length} chars", true);
            
            SendResultToCaller(responseJson, _callerHash);
            
            LoggingHelper<GetLocalHiveCacheCommand>.LogInformation(
                $"🐝✅ Local hive cache response sent successfully to {_callerHash}", true);
        }
        catch (Exception ex)
        {
            // Errors from the named lookups or from serialization end here; scan errors were
            // already absorbed above.
            LoggingHelper<GetLocalHiveCacheCommand>.LogError(
                $"🐝❌ Error processing local hive cache request: {ex.Message}", true);
            
            var errorResponse = new Dictionary<string, object>
            {
                ["success"] = false,
                ["error"] = ex.Message,
                ["agent_hash"] = _agentHash,
                ["timestamp"] = DateTime.UtcNow
            };

            // No converter is passed here; the error reply holds only strings, a bool and a
            // timestamp.
            var errorJson = JsonConvert.SerializeObject(errorResponse);
            SendResultToCaller(errorJson, _callerHash);
        }
        finally
        {
            // IsRunning is cleared on both paths before the completed task is returned.
            IsRunning = false;
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// Writes the JsonElement values that the file and SQLite caches give back as their own JSON;
/// Newtonsoft alone would write only their ValueKind.
/// </summary>
internal sealed class JsonElementConverter : JsonConverter<System.Text.Json.JsonElement>
{
    /// <summary>
    /// GetRawText gives the element's JSON text, which is written unchanged as a raw value, so
    /// nested objects and arrays keep their structure.
    /// </summary>
    public override void WriteJson(JsonWriter writer, System.Text.Json.JsonElement value, JsonSerializer serializer) => writer.WriteRawValue(value.GetRawText());

    /// <summary>
    /// Reading is not supported; the converter only serves serialization of replies.
    /// </summary>
    public override System.Text.Json.JsonElement ReadJson(JsonReader reader, Type objectType, System.Text.Json.JsonElement existingValue, bool hasExistingValue, JsonSerializer serializer) => throw new NotSupportedException();
}
