/*
 * Wraps a backend REST API in static methods for agent, job, API-key, blockchain, scale, company
 * and site data. Almost every API call follows the same path: take SharedClient, build the request
 * with CreateAuthenticatedRequestWithHealthCheckAsync, send it, call EnsureSuccessStatusCode, then
 * read the body and deserialize it, mostly with case-insensitive property matching. The class also
 * holds process-wide state: one lazily built HttpClient, a cache of active API keys, a health
 * cache keyed by base address, and an AsyncLocal flag that sends SafeLog output to the console
 * while an agent message is being sent. Most methods catch exceptions, log them and return an
 * empty or default value. GetAgent, CreateJobAsync, DeleteJobAsync and Send log and rethrow, and
 * GetAllCompanies, GetAllSites and GetJob have no catch at all.
 */
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Models.Blockchain;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;

namespace BRIBERIX.Core.Helper.Http
{
    /// <summary>
    /// Every member is static, so all callers in the process share the client, the caches and the
    /// settings below.
    /// </summary>
    public class HttpHelper
    {
        // Lazily initialized shared client
        private static HttpClient? _sharedClient;
        /// <summary>
        /// Guards the double-checked creation in SharedClient, so only one HttpClient is built even
        /// when the first calls come in at the same time.
        /// </summary>
        private static readonly object _clientLock = new object();

        // Performance optimization: Cache API key validation results
        private static readonly ConcurrentDictionary<string, bool> ApiKeyCache = new ConcurrentDictionary<string, bool>();

        // Thread-safe context tracking to prevent recursive SignalR logging
        private static readonly AsyncLocal<bool> _isInSignalRContext = new AsyncLocal<bool>();

        // SSL Certificate validation bypass for development/testing
        private static bool BypassSslCertificateValidation = false;
        
        // Health check configuration
        private static readonly bool _healthCheckEnabled = Environment.GetEnvironmentVariable("BRIBERIX_ENABLE_HEALTH_CHECKS")?.ToLower() == "true";
        /// <summary>
        /// The key is the base address and the value is the last probe result with the UTC time it
        /// was taken. CheckApiHealthCachedAsync and PerformDetailedHealthCheckAsync write it;
        /// entries are never evicted, only compared against _healthCacheDuration when read.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (bool IsHealthy, DateTime LastCheck)> _healthCache = new();
        /// <summary>
        /// A result stamped at T is reused for reads strictly before T + 1 minute. At exactly one
        /// minute the difference is no longer less than the duration, so the next request probes
        /// again.
        /// </summary>
        private static readonly TimeSpan _healthCacheDuration = TimeSpan.FromMinutes(1); // Cache health status for 1 minute
        /// <summary>
        /// Applies only to the health probes, through a CancellationTokenSource. Ordinary requests
        /// are bounded by the 60-second client timeout set in CreateHttpClientStatic.
        /// </summary>
        private static readonly TimeSpan _healthCheckTimeout = TimeSpan.FromSeconds(5); // 5 second timeout for health checks
        
        // Bandwidth monitoring configuration
        private static readonly bool _bandwidthMonitoringEnabled = Environment.GetEnvironmentVariable("BRIBERIX_DISABLE_BANDWIDTH_MONITORING")?.ToLower() != "true";
        /// <summary>
        /// The monitor exists even when monitoring is disabled and gets the flag passed in.
        /// Monitoring is on unless its environment variable equals "true" in any casing. Health
        /// checks work the other way round and are off unless their variable is "true".
        /// </summary>
        private static readonly BandwidthMonitor _bandwidthMonitor = new BandwidthMonitor(_bandwidthMonitoringEnabled);

        /// <summary>
        /// The agentHash is added to the query string exactly as given, with no escaping. Unlike
        /// most getters here, this one rethrows after logging, so callers must handle failures
        /// themselves.
        /// </summary>
        public static async Task<AgentConfigurationModel?> GetAgent(string agentHash)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/JobManager/GetAgentConfig?agentHash=" + agentHash;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, requestUrl).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                // A non-2xx status throws HttpRequestException here, which the catch below logs
                // and rethrows.
                response.EnsureSuccessStatusCode();
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body of literal JSON null deserializes to null and is returned as is, so the
                // nullable result can be null even when the call succeeds.
                return JsonSerializer.Deserialize<AgentConfigurationModel>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError("Failed to get agent configuration for " + agentHash + ": " + ex.Message);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <param name="apiKey">Key for this call; when not given, API_KEY is used.</param>
        public static async Task<List<AgentConfigurationModel>> GetAllAgents(string? apiKey = null)
        {
            try
            {
                var client = SharedClient;
                // The optional apiKey is passed on to CreateAuthenticatedRequest. A null key falls
                // back to API_KEY there, but an empty string does not.
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Agent/getallagents", apiKey).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The ?? turns a JSON null body into an empty list, so callers never receive null
                // from this method.
                return JsonSerializer.Deserialize<List<AgentConfigurationModel>>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<AgentConfigurationModel>();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving all agents: {ex.Message}");
                // An empty list is returned both on failure and when no agents exist, so callers
                // can only tell the two apart from the error log.
                return new List<AgentConfigurationModel>();
            }
        }

        /// <summary>
        /// Same pattern as GetAllAgents, but always authenticated with API_KEY because no key
        /// parameter is taken.
        /// </summary>
        public static async Task<List<AgentConfigurationModel>> GetOnlineAgents()
        {
            try
            {
                var client = SharedClient;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Agent/getonlineagents").ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<List<AgentConfigurationModel>>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<AgentConfigurationModel>();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving online agents: {ex.Message}");
                return new List<AgentConfigurationModel>();
            }
        }

        /// <summary>
        /// Never returns null: a null body and any failure both produce a new, default
        /// AgentInfoExt.
        /// </summary>
        public static async Task<AgentInfoExt?> GetAgentInfoExt(string agentHash)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/Agent/getagentinfoext?agentHash=" + agentHash;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, requestUrl).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<AgentInfoExt>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new AgentInfoExt();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving agent information: {ex.Message}");
                return new AgentInfoExt();
            }
        }

        /// <summary>
        /// Posts the object as JSON and only logs failures, so the caller cannot tell whether the
        /// save succeeded.
        /// </summary>
        public static async Task SaveAgentInfoEx(AgentInfoExt request)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/Agent/saveagentinfoext";
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                // The default serializer options write property names as declared in the class.
                // Only the reads in this class use case-insensitive matching.
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error saving agent extended information: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the agent's public IP and hash. It first tries a body that also carries company
        /// and site ids, and falls back to a two-field body for certain server errors. Every
        /// failure ends in the outer catch and is only logged.
        /// </summary>
        public static async Task SaveAgentInformation(string agentHash, int? companyId = null, int? siteId = null)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/JobManager/SaveAgentInformation";
                
                // Get the public IP address
                string? ipAddress = await NetworkHelper.GetPublicIpAddressAsync().ConfigureAwait(false);
                
                // The IP lookup result is passed through even if it is null, and a null agentHash
                // becomes an empty string.
                var request = new SaveAgentInformationRequest
                {
                    IpAddress = ipAddress,
                    Hash = agentHash ?? string.Empty,
                    CompanyId = companyId,
                    SiteId = siteId
                };

                // Try the new format first
                try
                {
                    // The first attempt returns right after a 2xx response, so the fallback below
                    // runs only when the filtered catch matches.
                    using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                    httpRequest.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
                    var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    return;
                }
                catch (HttpRequestException ex) when (ex.Message.Contains("400") || ex.Message.Contains("500"))
                {
                    // The filter matches on the exception message text. A "400" or "500" status in
                    // the message leads to the retry, while 401, 404 or 503 skip it and go
                    // straight to the outer catch.
                    LoggingHelper<HttpHelper>.LogWarning($"New format SaveAgentInformation failed, trying old format: {ex.Message}");
                }

                // Try the old format as fallback (if backend supports it)
                var oldRequest = new
                {
                    IpAddress = await NetworkHelper.GetPublicIpAddressAsync().ConfigureAwait(false),
                    Hash = agentHash ?? string.Empty
                };

                // The fallback body is an anonymous object with only IpAddress and Hash, and it
                // does a second public-IP lookup instead of reusing the first. It needs a new
                // request message because the first was disposed when its using scope ended.
                using var httpRequestOld = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                httpRequestOld.Content = new StringContent(JsonSerializer.Serialize(oldRequest), Encoding.UTF8, "application/json");
                var oldResponse = await client.SendAsync(httpRequestOld).ConfigureAwait(false);
                // A failure of the fallback goes to the outer catch and is logged, not rethrown.
                oldResponse.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error saving agent information: {ex.Message}");
            }
        }

        /// <summary>
        /// The parameters string goes into the JSON body unchanged, wrapped in
        /// SaveAgentParametersRequest.
        /// </summary>
        public static async Task SaveAgentParameters(string agentHash, string parameters)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/JobManager/SaveAgentParameters";
                
                var request = new SaveAgentParametersRequest
                {
                    Hash = agentHash,
                    Parameters = parameters
                };

                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
                // The response status is not checked here, so a non-2xx reply is neither thrown
                // nor logged. Only exceptions from sending reach the catch.
                await client.SendAsync(httpRequest).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error saving agent parameters: {ex.Message}");
            }
        }

        public static async Task SaveUserAgentInformation(string agentHash, string name)
        {
            try
            {
                var client = SharedClient;
                // The name is escaped with Uri.EscapeDataString, and null becomes empty. The hash
                // is inserted as given. The POST carries no body; both values travel in the query
                // string.
                var requestUrl = $"{ApiHelper.BaseAddress}/Agent/saveuseragentinformation?hash={agentHash}&name={Uri.EscapeDataString(name ?? string.Empty)}";
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                // As in SaveAgentParameters, the status code is ignored, so only transport errors
                // are logged.
                await client.SendAsync(httpRequest).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error saving user agent information: {ex.Message}");
            }
        }

        public static async Task<List<UserAgentConfigurationModel>> GetUserAgents()
        {
            try
            {
                var client = SharedClient;
                // Same read pattern as GetAllAgents: a JSON null body or any failure yields an
                // empty list.
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Agent/getuseragents").ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<List<UserAgentConfigurationModel>>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<UserAgentConfigurationModel>();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving user agents: {ex.Message}");
                return new List<UserAgentConfigurationModel>();
            }
        }

        public static async Task<UserAgentConfigurationModel?> GetUserAgent(string hash)
        {
            try
            {
                var client = SharedClient;
                // Returns null both on failure and for a JSON null body. The hash is added to the
                // query string as given.
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Agent/getuseragent?hash=" + hash).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<UserAgentConfigurationModel>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving user agent: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The default bearer key. CreateAuthenticatedRequest reads it each time a request is
        /// built, so changing it affects every later request. When it is null or empty and no
        /// per-call key is given, requests go out with no Authorization header.
        /// </summary>
        public static string API_KEY { get; set; }

        /// <summary>
        /// The key being checked goes in the query string. The Authorization header still comes
        /// from API_KEY, because no key is passed to the request builder.
        /// </summary>
        public static async Task<bool> ValidateApiKeyAsync(string apiKey)
        {
            try
            {
                // An empty or null key returns false without any network call.
                if (string.IsNullOrEmpty(apiKey))
                    return false;

                var client = SharedClient;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/ApiKey/validate?apiKey=" + apiKey).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);

                // A non-2xx status returns false without throwing, unlike the getters that call
                // EnsureSuccessStatusCode.
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var validationResponse = JsonSerializer.Deserialize<ApiKeyValidationResponse>(content, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    // A null body or a missing IsActive value both count as inactive.
                    return validationResponse?.IsActive ?? false;
                }
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error validating API key: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks if an API key is active by calling ApiKey/isactive
        /// </summary>
        public static async Task<bool> IsApiKeyActiveAsync(string apiKey)
        {
            try
            {
                if (string.IsNullOrEmpty(apiKey))
                    return false;

                var client = SharedClient;
                // Same shape as ValidateApiKeyAsync, but against /ApiKey/isactive: the checked key
                // goes in the query string and API_KEY in the header.
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/ApiKey/isactive?apiKey=" + apiKey).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var validationResponse = JsonSerializer.Deserialize<ApiKeyValidationResponse>(content, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    return validationResponse?.IsActive ?? false;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Logs through SafeLog instead of LoggingHelper directly, so while a message send
                // is in progress the error goes to the console.
                SafeLog("Error checking API key status: " + ex.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Performance-optimized API key validation with caching
        /// Cache is retained indefinitely as keys don't expire and won't change within a session
        /// </summary>
        public static async Task<bool> IsApiKeyActiveCachedAsync(string apiKey)
        {
            // Null or empty keys are rejected before the cache is touched, so they are never
            // stored.
            if (string.IsNullOrEmpty(apiKey))
                return false;

            // Check cache first (no expiration - keep cache until manually cleared)
            if (ApiKeyCache.TryGetValue(apiKey, out bool cachedResult))
            {
                // Only true values are ever stored, here and by PrePopulateApiKeyCacheAsync, so a
                // hit always reports active. A key revoked on the server stays active here until
                // the cache is cleared, the key is removed, or the cache is pre-populated again.
                SafeLog($"API key found in cache: {cachedResult}");
                return cachedResult;
            }

            // Cache miss - make API call
            SafeLog("API key not in cache, checking with server");
            // A miss always costs one server call. Concurrent misses for the same key each make
            // their own call.
            bool isActive = await IsApiKeyActiveAsync(apiKey).ConfigureAwait(false);

            // Cache an active result (indefinitely); a false result may come from a failed
            // request, so it is checked with the server again next time
            if (isActive)
            {
                // TryAdd does nothing if a concurrent call already stored the key. Both would
                // store true, so the outcome is the same.
                ApiKeyCache.TryAdd(apiKey, isActive);
                SafeLog($"API key cached with result: {isActive}");
            }

            // A false result is returned but not stored, so the next call for that key asks the
            // server again.
            return isActive;
        }

        /// <summary>
        /// Performance-optimized synchronous API key validation with caching
        /// </summary>
        public static bool IsApiKeyActiveCacheOnly(string apiKey)
        {
            // Does no I/O, so it only answers true for keys that an earlier cached check or
            // pre-population stored.
            if (string.IsNullOrEmpty(apiKey))
                return false;

            // Only check cache - no API call
            if (ApiKeyCache.TryGetValue(apiKey, out bool cachedResult))
            {
                return cachedResult;
            }

            // For example, a valid key that has not yet been checked returns false here, while
            // IsApiKeyActiveCachedAsync would return true for it.
            return false; // Not in cache, assume inactive for performance
        }

        /// <summary>
        /// Clears the API key cache (useful for testing or forced refresh)
        /// </summary>
        public static void ClearApiKeyCache()
        {
            // After clearing, every key costs a server call on its next IsApiKeyActiveCachedAsync
            // and reads false in IsApiKeyActiveCacheOnly until it is cached again.
            ApiKeyCache.Clear();
            SafeLog("API key cache cleared");
        }

        /// <summary>
        /// Removes a specific API key from cache
        /// </summary>
        public static void RemoveApiKeyFromCache(string apiKey)
        {
            if (!string.IsNullOrEmpty(apiKey))
            {
                // Removing a key that is not cached is a no-op, but the log line is still written.
                ApiKeyCache.TryRemove(apiKey, out _);
                SafeLog("API key removed from cache");
            }
        }

        /// <summary>
        /// Pre-populates the API key cache with all active API keys from the server
        /// </summary>
        public static async Task<int> PrePopulateApiKeyCacheAsync()
        {
            try
            {
                // Replaces the whole cache with the server's list of active keys and returns how
                // many entries were added.
                SafeLog("Starting API key cache pre-population");

                // Get all active API keys from server
                var activeApiKeys = await GetAllActiveApiKeysAsync().ConfigureAwait(false);

                // An empty or failed fetch returns 0 before the Clear. Existing entries therefore
                // survive when the server returns nothing.
                if (activeApiKeys == null || !activeApiKeys.Any())
                {
                    // GetAllActiveApiKeysAsync returns an empty list on failure, so a failed fetch
                    // also lands here and returns 0.
                    SafeLog("No active API keys found to cache");
                    // Returning here before the Clear keeps the previous cache when the fetch
                    // fails or comes back empty.
                    return 0;
                }

                // Clear existing cache
                ApiKeyCache.Clear();

                // Add all active API keys to cache as true
                int cachedCount = 0;
                // Between the Clear above and the end of this loop, concurrent cache-only lookups
                // can miss keys that are about to be added.
                foreach (var apiKey in activeApiKeys)
                {
                    // Empty entries are skipped and not counted. For a list of "a", "" and "b",
                    // the cache holds two keys and 2 is returned.
                    if (!string.IsNullOrEmpty(apiKey))
                    {
                        ApiKeyCache.TryAdd(apiKey, true);
                        // The counter goes up even when TryAdd rejects a duplicate. For "a", "a",
                        // the cache holds one key but the method returns 2.
                        cachedCount++;
                    }
                }

                SafeLog($"Successfully cached {cachedCount} active API keys");
                return cachedCount;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged through SafeLog and reported as zero keys
                // cached.
                SafeLog("Error pre-populating API key cache: " + ex.Message, true);
                return 0;
            }
        }

        /// <summary>
        /// Gets all active API keys from the server for cache pre-population
        /// </summary>
        public static async Task<List<string>> GetAllActiveApiKeysAsync()
        {
            try
            {
                var client = SharedClient;
                // The body is expected to be a JSON array of strings. A JSON null body becomes an
                // empty list, and errors are logged through SafeLog instead of thrown.
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/ApiKey/getallactive").ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonSerializer.Deserialize<List<string>>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<string>();
            }
            catch (Exception ex)
            {
                SafeLog($"Error retrieving all active API keys: {ex.Message}", true);
                return new List<string>();
            }
        }

        /// <summary>
        /// Creates a blockchain block by sending scale data to the API
        /// </summary>
        public static async Task<string> CreateBlockchainBlock(ScaleData scaleData)
        {
            try
            {
                var client = SharedClient;
                // Posts the scale data and expects the response body to be a JSON string, such as
                // the quoted text "abc", which deserializes to abc.
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, ApiHelper.BaseAddress + "/Blockchain/CreateBlock").ConfigureAwait(false);
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(scaleData), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body that is not a JSON string throws here, and the catch turns that into an
                // empty result.
                return JsonSerializer.Deserialize<string>(content) ?? string.Empty;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error creating blockchain block: {ex.Message}");
                // An empty string is the failure signal, so callers should check for it before
                // using the result as a block identifier.
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates an offline blockchain block
        /// </summary>
        public static async Task<string> CreateBlockchainBlockOffline(ScaleData scaleData)
        {
            try
            {
                var client = SharedClient;
                // Same flow as CreateBlockchainBlock but posts to the offline endpoint, and it
                // also returns an empty string on failure.
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, ApiHelper.BaseAddress + "/Blockchain/CreateBlockOffline").ConfigureAwait(false);
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(scaleData), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<string>(content) ?? string.Empty;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error creating offline blockchain block: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Syncs offline blockchain blocks
        /// </summary>
        public static async Task SyncBlockchainOfflineBlocks()
        {
            try
            {
                var client = SharedClient;
                // The POST has no body; the server does the sync, and failures are only logged.
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, ApiHelper.BaseAddress + "/Blockchain/SyncOfflineBlocks").ConfigureAwait(false);
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error syncing offline blockchain blocks: {ex.Message}");
            }
        }

        /// <summary>
        /// Verifies the blockchain integrity
        /// </summary>
        public static async Task<BlockchainVerificationResult?> VerifyBlockchain()
        {
            try
            {
                var client = SharedClient;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Blockchain/VerifyBlockchain").ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A JSON null body yields a default BlockchainVerificationResult, not null.
                return JsonSerializer.Deserialize<BlockchainVerificationResult>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new BlockchainVerificationResult();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error verifying blockchain: {ex.Message}");
                // On failure the exception message is put into invalidBlocks, so callers that list
                // invalidBlocks may show an error text instead of a block hash.
                return new BlockchainVerificationResult { isValid = false, invalidBlocks = new List<string> { ex.Message } };
            }
        }

        /// <summary>
        /// Gets all blockchain blocks
        /// </summary>
        public static async Task<List<ScaleBlock>> GetAllBlocks()
        {
            try
            {
                var client = SharedClient;
                // Returns an empty list on failure or for a null body, the same as for an empty
                // chain.
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Blockchain/GetAllBlocks").ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<List<ScaleBlock>>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<ScaleBlock>();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving all blockchain blocks: {ex.Message}");
                return new List<ScaleBlock>();
            }
        }

        /// <summary>
        /// Gets blockchain blocks by date range
        /// </summary>
        public static async Task<List<ScaleBlock>> GetBlocksByDateRange(DateTime startDate, DateTime endDate)
        {
            try
            {
                var client = SharedClient;
                // Both dates are written to the second with no time-zone suffix, and the DateTime
                // Kind is ignored. Fractional seconds are dropped, so the server receives the
                // range truncated to whole seconds.
                var requestUrl = $"{ApiHelper.BaseAddress}/Blockchain/GetBlocksByDateRange?startDate={startDate:yyyy-MM-ddTHH:mm:ss}&endDate={endDate:yyyy-MM-ddTHH:mm:ss}";
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, requestUrl).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<List<ScaleBlock>>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<ScaleBlock>();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving blockchain blocks by date range: {ex.Message}");
                return new List<ScaleBlock>();
            }
        }

        /// <summary>
        /// Gets a blockchain block by hash
        /// </summary>
        public static async Task<ScaleBlock> GetBlockByHash(string hash)
        {
            try
            {
                var client = SharedClient;
                // Never returns null: a failure or a null body gives a new ScaleBlock with default
                // values.
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Blockchain/GetBlockByHash?hash=" + hash).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<ScaleBlock>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new ScaleBlock();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving blockchain block by hash: {ex.Message}");
                return new ScaleBlock();
            }
        }

        /// <summary>
        /// Gets blockchain statistics
        /// </summary>
        public static async Task<object> GetBlockchainStats()
        {
            try
            {
                var client = SharedClient;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Blockchain/GetStats").ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Deserializing to object gives a boxed JsonElement for the whole document, so
                // callers must inspect it as JSON. A failure returns a bare object.
                return JsonSerializer.Deserialize<object>(content) ?? new object();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving blockchain stats: {ex.Message}");
                return new object();
            }
        }

        // Performance-optimized shared HttpClient instance with only essential headers
        // Lazy-loaded with thread safety
        public static HttpClient SharedClient
        {
            get
            {
                // The first check skips the lock once the client exists, so later reads cost only
                // a field load.
                if (_sharedClient == null)
                {
                    lock (_clientLock)
                    {
                        // The second check, inside the lock, stops a thread that waited on the
                        // lock from building a second client after another thread already did.
                        if (_sharedClient == null)
                        {
                            _sharedClient = CreateHttpClientStatic();
                        }
                    }
                }
                // The same instance is handed to every caller and reused for all requests,
                // including the health probes.
                return _sharedClient;
            }
        }

        /// <summary>
        /// Static method to create HttpClient - needed for lazy loading
        /// </summary>
        private static HttpClient CreateHttpClientStatic()
        {
            // The plain HttpClientHandler is the innermost handler. When monitoring is enabled it
            // becomes the InnerHandler of BandwidthMonitoringHandler, so every request and
            // response passes through the monitor first.
            HttpMessageHandler baseHandler = new HttpClientHandler();

            // Wrap with bandwidth monitoring if enabled
            HttpClient client;
            if (_bandwidthMonitoringEnabled)
            {
                var monitoringHandler = new BandwidthMonitoringHandler(_bandwidthMonitor)
                {
                    InnerHandler = baseHandler
                };
                client = new HttpClient(monitoringHandler);
            }
            else
            {
                client = new HttpClient(baseHandler);
            }
            
            // Applies to every send on this client. The health probes also pass a 5-second token,
            // which cancels them sooner.
            client.Timeout = TimeSpan.FromSeconds(60);

            return client;
        }

        // ULTRA-PERFORMANCE-OPTIMIZED: Single header only, no expensive operations
        private static HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string requestUrl, string? apiKey = null)
        {
            // Builds the request and adds a Bearer Authorization header when a usable key is
            // available. Nothing else is added to the request.
            var request = new HttpRequestMessage(method, requestUrl);
            
            // Only add API key header - skip all expensive string operations
            if (!string.IsNullOrEmpty(apiKey ?? API_KEY))
            {
                // The ?? only replaces null, so a per-call apiKey of "" does not fall back to
                // API_KEY, and the request goes out with no header and no log.
                var apiKeyToUse = (apiKey ?? API_KEY).Trim();
                // Trimming strips leading and trailing whitespace, so "abc" followed by a newline
                // becomes "abc" and is accepted. A newline inside the key, as in "a", newline,
                // "b", is rejected.
                if (!string.IsNullOrEmpty(apiKeyToUse) && !apiKeyToUse.Contains('\n') && !apiKeyToUse.Contains('\r'))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKeyToUse);
                }
                else
                {
                    // A key made only of whitespace also ends up here, because Trim leaves it
                    // empty. The request is still returned, with no header.
                    LoggingHelper<HttpHelper>.LogError("API_KEY contains invalid characters or is malformed");
                }
            }

            return request;
        }

        /// <summary>
        /// Creates an authenticated request with optional health check validation
        /// </summary>
        private static async Task<HttpRequestMessage> CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod method, string requestUrl, string? apiKey = null)
        {
            // Perform health check if enabled
            if (_healthCheckEnabled)
            {
                // The probe result is cached per base address for one minute, so at most one
                // health request is normally made per minute, not one per call.
                var isHealthy = await CheckApiHealthCachedAsync().ConfigureAwait(false);
                if (!isHealthy)
                {
                    // An unhealthy result is only logged; the request is still built and the
                    // caller sends it anyway.
                    SafeLog($"API health check failed for {ApiHelper.BaseAddress}. Request may fail: {requestUrl}", isError: true);
                }
            }
            
            // The health probes build their own HttpRequestMessage and never come through here, so
            // a probe does not trigger another probe.
            return CreateAuthenticatedRequest(method, requestUrl, apiKey);
        }

        // Safe logging method that avoids recursion with SignalR logging
        // by checking the current context
        private static void SafeLog(string message, bool isError = false)
        {
            // Only Send and SendAgentMessage set the flag. Because it is an AsyncLocal, it is seen
            // only by code running in their async flow, not by unrelated concurrent requests.
            try
            {
                // CRITICAL: Check if we're already in a SignalR logging context
                if (_isInSignalRContext.Value)
                {
                    // Use simple console output instead of HttpPost to prevent infinite recursion
                    Console.WriteLine($"[HTTP-{(isError ? "ERROR" : "INFO")}] {message}");
                    // The early return skips LoggingHelper entirely, so messages logged during a
                    // send do not reach the normal log sinks.
                    return;
                }

                if (isError)
                {
                    LoggingHelper<HttpHelper>.LogError(message);
                }
                else
                {
                    // Informational messages ask LoggingHelper to forward to SignalR. Errors use
                    // LogError with its default arguments.
                    LoggingHelper<HttpHelper>.LogInformation(message, logToSignalR: true);
                }
            }
            catch
            {
                // Fallback if logging fails - use console
                Console.WriteLine($"[HTTP-FALLBACK] {message}");
            }
        }

        // Debug method to test API connectivity
        public static async Task TestApiConnectivity()
        {
            // Sends a GET to /Agent/ping directly, without the health check and without an
            // Authorization header. Any status, including an error, is logged as a result instead
            // of thrown.
            try
            {
                LoggingHelper<HttpHelper>.LogInformation($"Testing API connectivity to: {ApiHelper.BaseAddress}", logToSignalR: true);
                var client = SharedClient;
                using var request = new HttpRequestMessage(HttpMethod.Get, ApiHelper.BaseAddress + "/Agent/ping");
                var response = await client.SendAsync(request).ConfigureAwait(false);
                LoggingHelper<HttpHelper>.LogInformation($"API connectivity test result: {response.StatusCode} - {response.ReasonPhrase}", logToSignalR: true);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"API connectivity test failed: {ex.Message}", logToSignalR: true);
            }
        }

        /// <summary>
        /// Cached health check that only re-validates endpoint if cache has expired
        /// </summary>
        private static async Task<bool> CheckApiHealthCachedAsync()
        {
            // The base address is read once, so the cache lookup and the stored entry use the same
            // key even if the base address changes during the probe.
            var baseAddress = ApiHelper.BaseAddress;
            var now = DateTime.UtcNow;
            
            // Check if we have a valid cached result
            if (_healthCache.TryGetValue(baseAddress, out var cached) && 
                (now - cached.LastCheck) < _healthCacheDuration)
            {
                // A fresh cached entry answers without any network call.
                return cached.IsHealthy;
            }
            
            // Cache is expired or doesn't exist - perform actual health check
            var isHealthy = await CheckApiHealthAsync().ConfigureAwait(false);
            
            // Update cache
            _healthCache.AddOrUpdate(baseAddress, (isHealthy, now), (key, old) => (isHealthy, now));
            
            // When the cache expires, concurrent callers may each probe. The last one to finish
            // decides the stored value.
            return isHealthy;
        }
        
        /// <summary>
        /// Performs lightweight API health check
        /// </summary>
        private static async Task<bool> CheckApiHealthAsync()
        {
            try
            {
                var client = SharedClient;
                // The probe sends a GET with no Authorization header and counts any 2xx status as
                // healthy.
                var healthCheckUrl = ApiHelper.BaseAddress + "/Agent/health";
                using var request = new HttpRequestMessage(HttpMethod.Get, healthCheckUrl);
                using var cts = new CancellationTokenSource(_healthCheckTimeout);
                
                // If the 5-second token fires, SendAsync throws TaskCanceledException, which the
                // catch below reports as unhealthy.
                var response = await client.SendAsync(request, cts.Token).ConfigureAwait(false);
                var isHealthy = response.IsSuccessStatusCode;
                
                SafeLog($"API health check result: {response.StatusCode} for {ApiHelper.BaseAddress}", isError: !isHealthy);
                return isHealthy;
            }
            catch (Exception ex)
            {
                SafeLog($"API health check failed for {ApiHelper.BaseAddress}: {ex.Message}", isError: true);
                // Any exception, including a DNS or connection failure, counts as unhealthy.
                return false;
            }
        }
        
        /// <summary>
        /// Gets the current health check status for diagnostics
        /// </summary>
        public static (bool Enabled, bool CachedStatus, DateTime LastCheck, string BaseAddress) GetHealthCheckStatus()
        {
            var baseAddress = ApiHelper.BaseAddress;
            var hasCachedResult = _healthCache.TryGetValue(baseAddress, out var cached);
            
            // With no cached entry, CachedStatus is false and LastCheck is DateTime.MinValue. A
            // caller can only tell "never checked" from "unhealthy" by looking at LastCheck.
            return (
                Enabled: _healthCheckEnabled,
                CachedStatus: hasCachedResult ? cached.IsHealthy : false,
                LastCheck: hasCachedResult ? cached.LastCheck : DateTime.MinValue,
                BaseAddress: baseAddress
            );
        }
        
        /// <summary>
        /// Forces a health check refresh for the current API endpoint
        /// </summary>
        public static async Task<bool> ForceHealthCheckAsync()
        {
            var baseAddress = ApiHelper.BaseAddress;
            // Removing the entry first makes the next call probe the server unless another thread
            // stores a result in between.
            _healthCache.TryRemove(baseAddress, out _); // Clear cache
            return await CheckApiHealthCachedAsync().ConfigureAwait(false);
        }
        
        /// <summary>
        /// Clears the health check cache
        /// </summary>
        public static void ClearHealthCheckCache()
        {
            // Clears entries for every base address, not just the current one, so the next request
            // on each address probes again.
            _healthCache.Clear();
            SafeLog("Health check cache cleared");
        }

        // Method to configure SSL certificate validation bypass for development/testing
        public static void ConfigureSslCertificateValidation()
        {
            // Check for environment variable to enable SSL bypass
            var bypassSsl = Environment.GetEnvironmentVariable("BRIBERIX_BYPASS_SSL_VALIDATION");
            // The explicit variable takes precedence. "true" in any casing or "1" enables the
            // bypass, and any other non-empty value, such as "yes", sets it to false.
            if (!string.IsNullOrEmpty(bypassSsl))
            {
                BypassSslCertificateValidation = bypassSsl.ToLower() == "true" || bypassSsl == "1";
                SafeLog($"SSL certificate validation bypass configured from environment variable: {BypassSslCertificateValidation}");
            }
            else
            {
                // Check if we're in development mode (this is a reasonable default)
                var isDevelopment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Development";
                // The environment name is compared case-sensitively, so "development" does not
                // match. An unset environment name is treated as "Development".
                if (isDevelopment == "Development" || isDevelopment == "Local")
                {
                    // Allow developers to enable via a specific environment variable
                    var devBypass = Environment.GetEnvironmentVariable("BRIBERIX_DEV_BYPASS_SSL");
                    if (!string.IsNullOrEmpty(devBypass))
                    {
                        // When neither variable is set, the flag keeps its current value,
                        // including a true set earlier by EnableSslCertificateBypass.
                        BypassSslCertificateValidation = devBypass.ToLower() == "true" || devBypass == "1";
                        SafeLog($"SSL certificate validation bypass configured for development: {BypassSslCertificateValidation}");
                    }
                }
            }
        }

        // Method to check if SSL bypass is enabled
        public static bool IsSslCertificateBypassEnabled()
        {
            // Only reports the flag. Setting it does not rebuild SharedClient.
            return BypassSslCertificateValidation;
        }

        // Method to manually enable SSL certificate validation bypass (useful for testing)
        public static void EnableSslCertificateBypass()
        {
            // Sets the flag without reading any environment variable. A later
            // ConfigureSslCertificateValidation call can overwrite it when one of its variables is
            // set.
            BypassSslCertificateValidation = true;
            SafeLog("SSL certificate validation bypass enabled");
        }

        /// <summary>
        /// API'den şirket sayısını getirir
        /// </summary>
        public static async Task<int> GetCompanyCount(string agentHash)
        {
            try
            {
                var client = SharedClient;
                // The body is expected to be a bare JSON number, so "3" gives 3. A failure or a
                // non-numeric body returns 0, the same as a real count of zero.
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Pump/GetCompanyCount?agentHash=" + agentHash).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<int>(content);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving company count: {ex.Message}");
                return 0;
            }
        }

        public static async Task<int> GetSiteCount(string agentHash)
        {
            try
            {
                var client = SharedClient;
                // Same flow as GetCompanyCount. The agentHash is added to the query as given.
                var requestUrl = ApiHelper.BaseAddress + "/Pump/GetSiteCount?agentHash=" + agentHash;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, requestUrl).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonSerializer.Deserialize<int>(content);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving site count: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// API'den tüm şirketleri getirir
        /// </summary>
        public static async Task<List<CompanyModel>> GetAllCompanies()
        {
            // There is no try here, so a failed request, a non-2xx status or invalid JSON throws
            // to the caller unlogged. Only a JSON null body is turned into an empty list.
            var client = SharedClient;
            using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Company/GetAllCompanies").ConfigureAwait(false);
            var response = await client.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonSerializer.Deserialize<List<CompanyModel>>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new List<CompanyModel>();
        }

        /// <summary>
        /// API'den tüm siteleri getirir
        /// </summary>
        public static async Task<List<SiteModel>> GetAllSites()
        {
            // Same as GetAllCompanies: exceptions propagate, and a null body becomes an empty
            // list.
            var client = SharedClient;
            using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Site/GetAllSites").ConfigureAwait(false);
            var response = await client.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonSerializer.Deserialize<List<SiteModel>>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new List<SiteModel>();
        }

        /// <summary>
        /// API'den serial port bilgisini getirir
        /// </summary>
        public static async Task<ComPortModel> GetComPort(string agentHash)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/Pump/GetComPort?agentHash=" + agentHash;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, requestUrl).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A failure or a null body both return a new ComPortModel, so the result is never
                // null.
                return JsonSerializer.Deserialize<ComPortModel>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new ComPortModel();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving agent comport: {ex.Message}");
                return new ComPortModel();
            }
        }

        public static async Task<int> GetComPortCount(string agentHash)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/Pump/GetComPortCount?agentHash=" + agentHash;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, requestUrl).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body must be a JSON number. Any failure returns 0.
                return JsonSerializer.Deserialize<int>(content);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving agent comport count: {ex.Message}");
                return 0;
            }
        }

        public static async Task<ScaleModel?> GetScale(string agentHash)
        {
            try
            {
                var client = SharedClient;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Pump/GetScale?agentHash=" + agentHash).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // This read has no case-insensitive options, so JSON property names must match the
                // ScaleModel property casing exactly. A JSON null body returns null, while a
                // failure returns an empty ScaleModel.
                return JsonSerializer.Deserialize<ScaleModel>(content);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving scale: {ex.Message}");
                return new ScaleModel();
            }
        }

        public static async Task<int> GetScaleCount(string agentHash)
        {
            try
            {
                var client = SharedClient;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/Pump/GetScaleCount?agentHash=" + agentHash).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Same bare-number contract as the other count methods, with 0 on failure.
                return JsonSerializer.Deserialize<int>(content);
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving scale count: {ex.Message}");
                return 0;
            }
        }

        public static async Task PostScale(ScaleModel scaleModel)
        {
            try
            {
                var client = SharedClient;
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, ApiHelper.BaseAddress + "/Pump/PostScale").ConfigureAwait(false);
                // Serialized with default options, so property names are sent as declared in
                // ScaleModel.
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(scaleModel), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error posting scale model: {ex.Message}");
            }
        }

        public static async Task Log(LogRequest request)
        {
            try
            {
                var client = SharedClient;
                // Posts the log entry to the server. Its own failure is written through
                // LoggingHelper.LogError, not sent again over HTTP from here.
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, ApiHelper.BaseAddress + "/LoggingHelper/Log").ConfigureAwait(false);
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error logging data: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets whether health checks are enabled
        /// </summary>
        public static bool IsHealthCheckEnabled
        {
            // Fixed for the process lifetime, because the flag is read once from the environment
            // when the class initializes.
            get { return _healthCheckEnabled; }
        }

        /// <summary>
        /// Gets bandwidth monitor for data transfer analysis
        /// </summary>
        public static BandwidthMonitor BandwidthMonitor 
        { 
            // The same monitor instance that BandwidthMonitoringHandler reports into when
            // monitoring is enabled.
            get { return _bandwidthMonitor; }
        }

        /// <summary>
        /// Gets detailed health check statistics
        /// </summary>
        public static HealthCheckStats GetHealthCheckStats()
        {
            var baseAddress = ApiHelper.BaseAddress;
            var hasCachedResult = _healthCache.TryGetValue(baseAddress, out var cached);
            
            // IsHealthy and LastCheck are null until some probe has run for the current base
            // address. CachedEndpoints counts every base address ever probed.
            return new HealthCheckStats
            {
                IsEnabled = _healthCheckEnabled,
                BaseAddress = baseAddress,
                IsHealthy = hasCachedResult ? cached.IsHealthy : null,
                LastCheck = hasCachedResult ? cached.LastCheck : null,
                CacheDuration = _healthCacheDuration,
                HealthCheckTimeout = _healthCheckTimeout,
                CachedEndpoints = _healthCache.Count
            };
        }

        /// <summary>
        /// Performs an immediate health check and returns detailed results
        /// </summary>
        public static async Task<HealthCheckResult> PerformDetailedHealthCheckAsync()
        {
            // Always probes, ignoring any cached entry, and writes the outcome back into the
            // health cache.
            var startTime = DateTime.UtcNow;
            var baseAddress = ApiHelper.BaseAddress;
            
            try
            {
                SafeLog($"Starting detailed health check for {baseAddress}");
                
                var client = SharedClient;
                var healthCheckUrl = baseAddress + "/Agent/health";
                using var request = new HttpRequestMessage(HttpMethod.Get, healthCheckUrl);
                using var cts = new CancellationTokenSource(_healthCheckTimeout);
                
                // The same 5-second token is used as in CheckApiHealthAsync. On a timeout the
                // catch below records status 0.
                var response = await client.SendAsync(request, cts.Token).ConfigureAwait(false);
                var duration = DateTime.UtcNow - startTime;
                
                var isHealthy = response.IsSuccessStatusCode;
                // ErrorMessage is set only for a non-2xx status, in the form "HTTP NotFound: Not
                // Found".
                var result = new HealthCheckResult
                {
                    IsHealthy = isHealthy,
                    BaseAddress = baseAddress,
                    StatusCode = (int)response.StatusCode,
                    ResponseTime = duration,
                    Timestamp = startTime,
                    ErrorMessage = isHealthy ? null : $"HTTP {response.StatusCode}: {response.ReasonPhrase}"
                };
                
                // Update cache
                _healthCache.AddOrUpdate(baseAddress, (isHealthy, startTime), (key, old) => (isHealthy, startTime));
                
                // F1 prints one decimal place, for example 123.4ms.
                SafeLog($"Detailed health check completed: {(isHealthy ? "HEALTHY" : "UNHEALTHY")} in {duration.TotalMilliseconds:F1}ms", isError: !isHealthy);
                return result;
            }
            catch (Exception ex)
            {
                var duration = DateTime.UtcNow - startTime;
                // StatusCode 0 marks that no HTTP response was received, and ErrorMessage carries
                // the exception text.
                var result = new HealthCheckResult
                {
                    IsHealthy = false,
                    BaseAddress = baseAddress,
                    StatusCode = 0,
                    ResponseTime = duration,
                    Timestamp = startTime,
                    ErrorMessage = ex.Message
                };
                
                // Update cache with failure
                _healthCache.AddOrUpdate(baseAddress, (false, startTime), (key, old) => (false, startTime));
                
                SafeLog($"Detailed health check failed: {ex.Message} after {duration.TotalMilliseconds:F1}ms", isError: true);
                return result;
            }
        }

        /// <summary>
        /// Validates that the health endpoint exists and responds correctly
        /// </summary>
        public static async Task<bool> ValidateHealthEndpointAsync()
        {
            try
            {
                SafeLog("Validating health endpoint availability");
                // PerformDetailedHealthCheckAsync catches its own exceptions, so failures normally
                // arrive as IsHealthy false, not through the catch below.
                var result = await PerformDetailedHealthCheckAsync().ConfigureAwait(false);
                
                if (result.IsHealthy)
                {
                    SafeLog($"Health endpoint validation successful: {result.BaseAddress}/Agent/health");
                    return true;
                }
                else
                {
                    SafeLog($"Health endpoint validation failed: {result.ErrorMessage}", isError: true);
                    return false;
                }
            }
            catch (Exception ex)
            {
                SafeLog($"Health endpoint validation error: {ex.Message}", isError: true);
                return false;
            }
        }

        /// <summary>
        /// Configures health check settings at runtime
        /// </summary>
        public static void ConfigureHealthCheck(TimeSpan? cacheDuration = null, TimeSpan? timeout = null)
        {
            // Neither argument changes any setting; each one only produces a log line, and the
            // fixed values are logged afterwards.
            if (cacheDuration.HasValue)
            {
                // Note: Cannot modify readonly field, but we can log the requested change
                SafeLog($"Health check cache duration configuration requested: {cacheDuration.Value} (currently not mutable)");
            }
            
            if (timeout.HasValue)
            {
                // Note: Cannot modify readonly field, but we can log the requested change  
                SafeLog($"Health check timeout configuration requested: {timeout.Value} (currently not mutable)");
            }
            
            // Log current configuration
            SafeLog($"Current health check configuration - Enabled: {_healthCheckEnabled}, Cache: {_healthCacheDuration}, Timeout: {_healthCheckTimeout}");
        }

        /// <summary>
        /// Logs health check configuration details
        /// </summary>
        public static void LogHealthCheckConfiguration()
        {
            // The stats are read once, so all the lines below describe the same snapshot.
            var stats = GetHealthCheckStats();
            
            SafeLog("=== HttpHelper Health Check Configuration ===");
            SafeLog($"Enabled: {stats.IsEnabled}");
            SafeLog($"Base Address: {stats.BaseAddress}");
            SafeLog($"Cache Duration: {stats.CacheDuration}");
            SafeLog($"Health Check Timeout: {stats.HealthCheckTimeout}");
            SafeLog($"Cached Endpoints: {stats.CachedEndpoints}");
            
            if (stats.IsHealthy.HasValue)
            {
                SafeLog($"Current Status: {(stats.IsHealthy.Value ? "HEALTHY" : "UNHEALTHY")}", isError: !stats.IsHealthy.Value);
                SafeLog($"Last Check: {stats.LastCheck}");
            }
            else
            {
                SafeLog("Current Status: No health check performed yet");
            }
            
            // Reads the variable again now. That value can differ from the one read at startup,
            // which is what actually decides whether checks run.
            SafeLog($"Environment Variable BRIBERIX_ENABLE_HEALTH_CHECKS: {Environment.GetEnvironmentVariable("BRIBERIX_ENABLE_HEALTH_CHECKS")}");
            SafeLog("=== End Health Check Configuration ===");
        }

        /// <summary>
        /// Adds a next job to an agent's job queue
        /// </summary>
        public static async Task AddNextJob(string agentHash, int jobId)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/JobManager/AddNextJob";
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                
                // The job id travels as NextJobId in the body, and failures are only logged.
                var requestData = new AddNextJobRequest
                {
                    AgentHash = agentHash,
                    NextJobId = jobId
                };
                
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(requestData), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error adding next job: {ex.Message}");
            }
        }

        /// <summary>
        /// Assigns an agent to a job.
        /// </summary>
        public static async Task AssignAgentToJobAsync(string agentHash, int jobId)
        {
            // A failed assignment is logged by AssignJobToAgent and not passed on.
            await AssignJobToAgent(agentHash, jobId).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true only after a 2xx response. Every exception, including a non-2xx status, is
        /// logged and returns false.
        /// </summary>
        public static async Task<bool> AssignJobToAgent(string agentHash, int jobId)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/JobManager/AddAgentToJob";
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                
                // The body is an AddAgentToJobRequest, and the endpoint is
                // /JobManager/AddAgentToJob.
                var requestData = new AddAgentToJobRequest { AgentHash = agentHash, JobId = jobId };
                
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(requestData), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error assigning job {jobId} to agent {agentHash}: {ex.Message}");
                return false;
            }
        }

        public static async Task RemoveAgentFromJobAsync(string agentHash, int jobId)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/JobManager/RemoveAgentFromJob";

                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                // Failures are only logged, so the caller gets no sign that the removal failed.
                var requestData = new RemoveAgentFromJobRequest { AgentHash = agentHash, JobId = jobId };
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(requestData), Encoding.UTF8, "application/json");

                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error removing agent from job: {ex.Message}");
            }
        }

        /// <summary>
        /// There is no try, so a failed request or a non-2xx status throws to the caller. A JSON
        /// null body returns null.
        /// </summary>
        public static async Task<JobModel?> GetJob(int jobId)
        {
            var client = SharedClient;
            using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, $"{ApiHelper.BaseAddress}/JobManager/GetJob?jobId={jobId}").ConfigureAwait(false);
            var response = await client.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonSerializer.Deserialize<JobModel>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }

        /// <summary>
        /// Gets all jobs from the API.
        /// </summary>
        public static async Task<List<JobModel>> GetJobs()
        {
            try
            {
                var client = SharedClient;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/JobManager/GetJobs").ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // This read uses default options with case-sensitive property names, unlike most
                // reads in this class. An empty list covers a null body and any failure.
                return JsonSerializer.Deserialize<List<JobModel>>(content) ?? new List<JobModel>();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving jobs: {ex.Message}");
                return new List<JobModel>();
            }
        }

        public static async Task<List<JobModel>> GetJobsByAgent(string agentHash)
        {
            try
            {
                var client = SharedClient;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/JobManager/GetJobsByAgent?agentHash=" + agentHash).ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Like GetJobs, this uses case-sensitive deserialization and returns an empty list
                // on failure.
                return JsonSerializer.Deserialize<List<JobModel>>(content) ?? new List<JobModel>();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving jobs by agent: {ex.Message}");
                return new List<JobModel>();
            }
        }

        public static async Task<JobModel> CreateJobAsync(JobModel job)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/JobManager/CreateJob";
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(job), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                
                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A JSON null body is turned into an exception, so this method either returns a
                // job or throws.
                return JsonSerializer.Deserialize<JobModel>(responseContent, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? throw new Exception("Failed to deserialize created job response");
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error creating job: {ex.Message}");
                // Rethrows after logging, so callers see every failure, including the null-body
                // case above.
                throw;
            }
        }

        public static async Task DeleteJobAsync(int jobId)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/JobManager/DeleteJob";
                var requestBody = new DeleteJobRequest { JobId = jobId };
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                
                // Handle 404 gracefully - job might already be deleted
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    LoggingHelper<HttpHelper>.LogWarning($"Job {jobId} was not found (probably already deleted).");
                    return; // Exit gracefully for 404
                }
                
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error deleting job {jobId}: {ex.Message}");
                // Every other failure, including a non-2xx status other than 404, is logged and
                // rethrown.
                throw;
            }
        }

        /// <summary>
        /// Gets the latest agent version from the API.
        /// </summary>
        public static async Task<string> GetLatestAgentVersion()
        {
            try
            {
                var client = SharedClient;
                using var request = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, ApiHelper.BaseAddress + "/JobManager/GetLatestAgentVersion").ConfigureAwait(false);
                var response = await client.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body must be a JSON string. An empty result means either a failure or an
                // empty version string.
                return JsonSerializer.Deserialize<string>(content) ?? string.Empty;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error retrieving agent version: {ex.Message}");
                return string.Empty;
            }
        }

        // Generic API methods
        public static async Task<string?> GetAsync(string endpoint)
        {
            try
            {
                var client = SharedClient;
                // The endpoint is joined with a slash, so "Agent/ping" becomes BaseAddress plus
                // "/Agent/ping". An endpoint that already starts with a slash produces a double
                // slash.
                var requestUrl = ApiHelper.BaseAddress + "/" + endpoint;
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Get, requestUrl).ConfigureAwait(false);
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Returns the raw body text. Null means the call failed, and an empty string means
                // the server sent an empty body.
                return content;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error in GetAsync to {endpoint}: {ex.Message}");
                return null;
            }
        }

        public static async Task<string?> PostAsync(string endpoint, object data)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/" + endpoint;
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                // Any object is serialized with default options as the JSON body, and null is
                // returned on any failure.
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return content;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error in PostAsync to {endpoint}: {ex.Message}");
                return null;
            }
        }

        public static async Task<string?> PutAsync(string endpoint, object data)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/" + endpoint;
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Put, requestUrl).ConfigureAwait(false);
                // Same as PostAsync but with PUT.
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return content;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error in PutAsync to {endpoint}: {ex.Message}");
                return null;
            }
        }

        public static async Task<string?> DeleteAsync(string endpoint)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/" + endpoint;
                
                // A DELETE with no body, returning the raw response text or null on failure.
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Delete, requestUrl).ConfigureAwait(false);
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return content;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error in DeleteAsync to {endpoint}: {ex.Message}");
                return null;
            }
        }

        public static async Task<string?> DeleteAsync(string endpoint, object data)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/" + endpoint;
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Delete, requestUrl).ConfigureAwait(false);
                // A DELETE that carries a JSON body, for endpoints that read their arguments from
                // the body.
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return content;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error in DeleteAsync with data to {endpoint}: {ex.Message}");
                return null;
            }
        }

        public static async Task<string?> PatchAsync(string endpoint, object data)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/" + endpoint;
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Patch, requestUrl).ConfigureAwait(false);
                // Same as PostAsync but with PATCH.
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return content;
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error in PatchAsync to {endpoint}: {ex.Message}");
                return null;
            }
        }

        public static async Task SaveJobParameter(int jobId, string key, string value)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/JobManager/SaveJobParameter";
                
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl).ConfigureAwait(false);
                // The body is an anonymous object with JobId, Key and Value, and failures are only
                // logged.
                var requestData = new { JobId = jobId, Key = key, Value = value };
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(requestData), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LoggingHelper<HttpHelper>.LogError($"Error saving job parameter: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a message from an agent to the API for broadcasting via SignalR.
        /// This enables inter-agent/user communication through the API.
        /// </summary>
        /// <param name="request">The agent message request containing sender, recipient, and message details.</param>
        /// <param name="apiKey">Key for this call; when not given, API_KEY is used.</param>
        public static async Task Send(SendAgentMessageRequest request, string? apiKey = null)
        {
            // Set flag to prevent recursive logging while sending
            // This prevents infinite recursion where HTTP POST triggers logging which triggers HTTP POST
            var wasInSignalRContext = _isInSignalRContext.Value;
            // The old value is kept so the finally block can restore it. If a send starts while
            // the flag is already true, the flag stays true afterwards.
            _isInSignalRContext.Value = true;
            
            try
            {
                var client = SharedClient;
                var requestUrl = ApiHelper.BaseAddress + "/Agent/send";

                // The optional apiKey overrides API_KEY for this message only.
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, requestUrl, apiKey).ConfigureAwait(false);

                var jsonContent = JsonSerializer.Serialize(request);

                httpRequest.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read before EnsureSuccessStatusCode throws, so the
                    // server's error text reaches the log.
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    SafeLog($"Error response content: {errorContent}", isError: true);
                }

                // A non-2xx status throws here. The catch below logs it a second time and rethrows
                // it to the caller.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                SafeLog($"Error sending agent message: {ex.Message}", isError: true);
                // Rethrown after logging, unlike SendAgentMessage, which only logs.
                throw;
            }
            finally
            {
                // Restore previous context state
                _isInSignalRContext.Value = wasInSignalRContext;
            }
        }

        /// <summary>
        /// Sends an agent message; failures are logged instead of thrown.
        /// </summary>
        /// <param name="request">The agent message request containing sender, recipient, and message details.</param>
        public static async Task SendAgentMessage(SendAgentMessageRequest request)
        {
            // Uses the same flag handling as Send, so logging done while this message is sent goes
            // to the console.
            var wasInSignalRContext = _isInSignalRContext.Value;
            _isInSignalRContext.Value = true;

            try
            {
                var client = SharedClient;
                // Always authenticated with API_KEY, because no per-call key is taken.
                using var httpRequest = await CreateAuthenticatedRequestWithHealthCheckAsync(HttpMethod.Post, ApiHelper.BaseAddress + "/Agent/send").ConfigureAwait(false);
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(httpRequest).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                // Failures are logged through SafeLog and not passed on, so callers cannot tell
                // whether the message was delivered.
                SafeLog($"Error sending agent message: {ex.Message}", isError: true);
            }
            finally
            {
                // Restore previous context state
                _isInSignalRContext.Value = wasInSignalRContext;
            }
        }
    }
}
