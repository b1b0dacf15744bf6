/*
 * Wraps the registry's HTTP API for an agent. Each public call builds a URL from the configured
 * base address, attaches a Bearer token read from a shared helper, sends the request through one
 * static HttpClient, and turns the reply into a model object, a bool, or an empty or null
 * fallback. None of the network calls throw to the caller: failures are logged, most of them raise
 * the Error event, and a failure value is returned. Connection state lives in IsConnected and the
 * stored device hash. A successful registration sets both and starts the heartbeat timer, whose
 * callback keeps sending heartbeats with that hash. Heartbeat results raise Connected or
 * Disconnected on each change of state, unregistration stops the timer, and Dispose stops the
 * timers but leaves the shared client alone.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Models.Agent;
using BRIBERIX.Core.Models.GlobalRegistry;

namespace BRIBERIX.Core.Agent.GlobalRegistry
{
    /// <summary>
    /// Client implementation for connecting to the Global Registry
    /// </summary>
    public class GlobalRegistryClient : IGlobalRegistryClient, IDisposable
    {
        // Shared static HttpClient instance for improved memory efficiency and consistency
        private static readonly HttpClient SharedClient = CreateHttpClientStatic();
        
        /// <summary>
        /// Assigned once in the constructor and never replaced; it supplies the base URL for every
        /// request and the heartbeat period.
        /// </summary>
        private readonly GlobalRegistryClientConfig _config;
        /// <summary>
        /// Created stopped, with infinite due time and period. Only a successful registration
        /// starts it, a successful unregistration stops it, and Dispose releases it.
        /// </summary>
        private readonly Timer _heartbeatTimer;
        private readonly Timer _discoveryTimer;
        /// <summary>
        /// Holds the hash the registry assigned in its registration reply, not the hash the agent
        /// sent. It stays null until a registration succeeds, and the periodic heartbeat does
        /// nothing while it is null or empty. Unregistering does not clear it; stopping the timer
        /// is what halts the heartbeats.
        /// </summary>
        private string _currentDeviceHash;

        /// <summary>
        /// Raised when a registration succeeds, and when a heartbeat succeeds while IsConnected was
        /// false. Handlers run synchronously on whatever thread finished the request, which may be
        /// a timer thread.
        /// </summary>
        public event EventHandler<EventArgs> Connected;
        /// <summary>
        /// Raised when a heartbeat fails while IsConnected was true, and after every successful
        /// unregistration even if the client was already disconnected.
        /// </summary>
        public event EventHandler<EventArgs> Disconnected;
        /// <summary>
        /// Raised only from catch blocks, with the exception and an operation name. Non-success
        /// HTTP statuses never raise it, and the connectivity and health checks never raise it at
        /// all.
        /// </summary>
        public event EventHandler<RegistryErrorEventArgs> Error;

        /// <summary>
        /// Written both by awaited caller calls and by heartbeat timer callbacks, so its value can
        /// change between reads.
        /// </summary>
        public bool IsConnected { get; private set; }
        /// <summary>
        /// The configured value is used verbatim as the prefix of every request URL, with paths
        /// such as "/GlobalRegistry/ping" appended directly.
        /// </summary>
        public string RegistryUrl => _config.RegistryUrl;

        /// <summary>
        /// Static shared HttpClient factory for improved memory efficiency
        /// </summary>
        private static HttpClient CreateHttpClientStatic()
        {
            // One client serves every instance in the process, so its settings are shared and set
            // only here. Settings that differ per request, such as authorization, go on each
            // message.
            var httpClient = new HttpClient();
            // Applies to every request. When the timeout elapses, SendAsync throws
            // TaskCanceledException, and each method's catch block turns it into its failure
            // value; a caller's cancellation token can end a call sooner.
            httpClient.Timeout = TimeSpan.FromSeconds(60);
            httpClient.DefaultRequestHeaders.Add("User-Agent", "BRIBERIX-Agent-GlobalRegistry/1.0");
            return httpClient;
        }

        /// <summary>
        /// Create an authenticated request with Bearer token authorization
        /// </summary>
        /// <param name="method">HTTP method (GET, POST, PUT, DELETE)</param>
        /// <param name="requestUrl">Full URL for the request</param>
        /// <returns>HttpRequestMessage with authorization header set</returns>
        private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string requestUrl)
        {
            // The caller owns the returned message and disposes of it with a using declaration
            // when its method ends.
            var request = new HttpRequestMessage(method, requestUrl);
            
            // The key is read fresh on every request, so a changed key takes effect on the next
            // call without rebuilding the client.
            if (!string.IsNullOrEmpty(HttpHelper.API_KEY))
            {
                // Validate API key format to ensure no CRLF injection
                var apiKey = HttpHelper.API_KEY.Trim();
                // After trimming, "  abc  " becomes "abc" and is sent as "Bearer abc". A key that
                // is blank after trimming, or that holds CR or LF, is logged and left out. The
                // request still goes out, without an Authorization header.
                if (!string.IsNullOrEmpty(apiKey) && !apiKey.Contains('\n') && !apiKey.Contains('\r'))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                }
                else
                {
                    LoggingHelper<GlobalRegistryClient>.LogError("API_KEY contains invalid characters or is malformed", false);
                }
            }
            
            // Returned whether or not a header was attached, so a bad key shows up as the server's
            // rejection, not as an exception here.
            return request;
        }

        /// <summary>
        /// Initialize GlobalRegistryClient with configuration
        /// </summary>
        /// <param name="config">Configuration for the Global Registry client</param>
        public GlobalRegistryClient(GlobalRegistryClientConfig config)
        {
            // A null config throws before either timer is created, so no half-built instance holds
            // timers.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            
            // Timeout.Infinite for both due time and period means the callback cannot fire until
            // Change is called after a successful registration.
            _heartbeatTimer = new Timer(SendPeriodicHeartbeat, null, Timeout.Infinite, Timeout.Infinite);
            _discoveryTimer = new Timer(PerformPeriodicDiscovery, null, Timeout.Infinite, Timeout.Infinite);
            
            LoggingHelper<GlobalRegistryClient>.LogInformation($"GlobalRegistryClient initialized for {_config.RegistryUrl}", false);
        }

        /// <summary>
        /// Register agent with global registry
        /// </summary>
        /// <param name="request">Registration request details</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Registration response describing success or failure</returns>
        public async Task<AgentRegistrationResponse> RegisterAgentAsync(AgentRegistrationRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                // Dereferencing AgentInfo inside the try means a null request or AgentInfo becomes
                // a NullReferenceException. The catch returns that as a failed response and raises
                // Error.
                LoggingHelper<GlobalRegistryClient>.LogInformation($"Registering agent: {request.AgentInfo.DeviceHash}", false);

                var client = SharedClient;
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/registeragent";
                
                // The message is disposed when the method returns, on both the success and the
                // failure path.
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Post, requestUrl);
                httpRequest.Content = new StringContent(
                    JsonConvert.SerializeObject(request),
                    System.Text.Encoding.UTF8,
                    "application/json");

                // HTTP error statuses come back as ordinary responses. Only transport failures,
                // timeouts, cancellation and similar exceptions reach the catch.
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
                // The body is read before the status is checked, so the failure message can
                // include the server's text.
                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // A 2xx reply whose body deserializes to null, or carries Success false, falls
                    // through to the generic failure below. For example, a 200 with an
                    // unsuccessful body gives "Registration failed: OK - {...}".
                    var registrationResponse = JsonConvert.DeserializeObject<AgentRegistrationResponse>(responseJson);
                    if (registrationResponse != null && registrationResponse.Success)
                    {
                        // The registry-assigned hash replaces any earlier value. All later
                        // periodic heartbeats use it, not the hash in the request.
                        _currentDeviceHash = registrationResponse.AssignedDeviceHash;
                        IsConnected = true;
                        // Handlers run before the timer starts. The timer then fires its first
                        // heartbeat one interval after registration, not at once, and every
                        // interval after that. Registering again resets the schedule.
                        Connected?.Invoke(this, EventArgs.Empty);
                        
                        // Start sending heartbeats
                        _heartbeatTimer?.Change(_config.HeartbeatInterval, _config.HeartbeatInterval);
                        
                        LoggingHelper<GlobalRegistryClient>.LogInformation($"Agent registered successfully: {_currentDeviceHash}", false);
                        return registrationResponse;
                    }
                }

                // Covers a non-2xx status and a 2xx with an unusable body. This path logs but does
                // not raise Error and does not touch IsConnected.
                var errorResponse = new AgentRegistrationResponse
                {
                    Success = false,
                    Message = $"Registration failed: {response.StatusCode} - {responseJson}"
                };
                LoggingHelper<GlobalRegistryClient>.LogError($"Agent registration failed: {errorResponse.Message}", false);
                return errorResponse;
            }
            catch (Exception ex)
            {
                // Exceptions from the transport, JSON deserialization or cancellation all end
                // here. Registration state stays as it was.
                LoggingHelper<GlobalRegistryClient>.LogError($"Error registering agent: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "RegisterAgent"));
                return new AgentRegistrationResponse { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Update agent information in registry
        /// </summary>
        /// <param name="agentInfo">Updated agent information</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if successful</returns>
        public async Task<bool> UpdateAgentAsync(GlobalAgentInfo agentInfo, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // The hash goes into the query string as given, and the same object goes into the
                // body. A null agentInfo throws here and is caught as a failure.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/updateagent?deviceHash={agentInfo.DeviceHash}";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Put, requestUrl);
                httpRequest.Content = new StringContent(
                    JsonConvert.SerializeObject(agentInfo),
                    System.Text.Encoding.UTF8,
                    "application/json");

                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                // Only the status code decides the result; the response body is never read.
                if (response.IsSuccessStatusCode)
                {
                    LoggingHelper<GlobalRegistryClient>.LogInformation($"Agent updated successfully: {agentInfo.DeviceHash}", false);
                    return true;
                }
                else
                {
                    // A rejected update logs a warning but raises no Error and leaves IsConnected
                    // unchanged.
                    LoggingHelper<GlobalRegistryClient>.LogWarning($"Failed to update agent: {response.StatusCode}", false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error updating agent: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "UpdateAgent"));
                return false;
            }
        }

        /// <summary>
        /// Send heartbeat to registry
        /// </summary>
        /// <param name="deviceHash">Device hash of the agent</param>
        /// <param name="healthMetrics">Current health metrics</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if successful</returns>
        public async Task<bool> SendHeartbeatAsync(string deviceHash, AgentHealthMetrics healthMetrics = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Newtonsoft serializes this anonymous object with the property names DeviceHash,
                // LastHeartbeat and HealthMetrics. The timestamp is the client's UTC clock at send
                // time, and null metrics are written as JSON null under the default settings.
                var heartbeat = new
                {
                    DeviceHash = deviceHash,
                    LastHeartbeat = DateTime.UtcNow,
                    HealthMetrics = healthMetrics
                };

                var client = SharedClient;
                // The hash is sent twice, in the query string and in the body.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/sendheartbeat?deviceHash={deviceHash}";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Post, requestUrl);
                httpRequest.Content = new StringContent(
                    JsonConvert.SerializeObject(heartbeat),
                    System.Text.Encoding.UTF8,
                    "application/json");

                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // Only changes of state raise events. Heartbeats that succeed, succeed, fail,
                    // succeed raise Connected, nothing, Disconnected, Connected. A success also
                    // marks the client connected when no registration has happened.
                    if (!IsConnected)
                    {
                        IsConnected = true;
                        Connected?.Invoke(this, EventArgs.Empty);
                    }
                    return true;
                }
                else
                {
                    // A non-2xx reply counts as a disconnect, but it is neither logged nor
                    // reported through Error.
                    if (IsConnected)
                    {
                        IsConnected = false;
                        Disconnected?.Invoke(this, EventArgs.Empty);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error sending heartbeat: {ex.Message}", false);
                // On an exception, the disconnect change happens first, so Disconnected handlers
                // run before Error handlers and both see IsConnected as false.
                if (IsConnected)
                {
                    IsConnected = false;
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "SendHeartbeat"));
                return false;
            }
        }

        /// <summary>
        /// Unregister agent from registry
        /// </summary>
        /// <param name="deviceHash">Device hash of the agent</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if successful</returns>
        public async Task<bool> UnregisterAgentAsync(string deviceHash, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // Uses the hash the caller passes, which need not match the hash stored at
                // registration.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/unregisteragent?deviceHash={deviceHash}";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Delete, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // The flag is cleared and the timer stopped before handlers run, so a
                    // Disconnected handler cannot race a pending heartbeat start. The event fires
                    // even if the client was already disconnected.
                    IsConnected = false;
                    _heartbeatTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    Disconnected?.Invoke(this, EventArgs.Empty);
                    LoggingHelper<GlobalRegistryClient>.LogInformation($"Agent unregistered successfully: {deviceHash}", false);
                    return true;
                }
                else
                {
                    // A failed unregistration leaves IsConnected and the heartbeat timer as they
                    // were, so periodic heartbeats continue.
                    LoggingHelper<GlobalRegistryClient>.LogWarning($"Failed to unregister agent: {response.StatusCode}", false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error unregistering agent: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "UnregisterAgent"));
                return false;
            }
        }

        /// <summary>
        /// Discover agents in the network
        /// </summary>
        /// <param name="request">Discovery request parameters</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Discovery response with agents</returns>
        public async Task<AgentDiscoveryResponse> DiscoverAgentsAsync(AgentDiscoveryRequest request, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/discoveragents";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Post, requestUrl);
                httpRequest.Content = new StringContent(
                    JsonConvert.SerializeObject(request),
                    System.Text.Encoding.UTF8,
                    "application/json");

                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
                // The body is read whatever the status, though only a success path uses it.
                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // The registry's own Success and Message are returned as received. Only a null
                    // result, such as a literal "null" body, falls through to the failure
                    // response.
                    var discoveryResponse = JsonConvert.DeserializeObject<AgentDiscoveryResponse>(responseJson);
                    if (discoveryResponse != null)
                    {
                        LoggingHelper<GlobalRegistryClient>.LogInformation($"Discovered {discoveryResponse.Agents.Count} agents", false);
                        return discoveryResponse;
                    }
                }

                // A non-2xx reply gives a message with only the status code. The body is
                // discarded, and nothing is logged or raised.
                return new AgentDiscoveryResponse
                {
                    Success = false,
                    Message = $"Discovery failed: {response.StatusCode}"
                };
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error discovering agents: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "DiscoverAgents"));
                return new AgentDiscoveryResponse { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Get agent information by device hash
        /// </summary>
        /// <param name="deviceHash">Device hash of the agent</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Agent information or null if not found</returns>
        public async Task<GlobalAgentInfo?> GetAgentAsync(string deviceHash, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/getagent?deviceHash={deviceHash}";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                // Every non-2xx status, including 404, returns null, as an exception does. Only
                // the Error event tells a transport failure apart from an absent agent.
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<GlobalAgentInfo>(json);
                }

                return null;
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error getting agent: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "GetAgent"));
                return null;
            }
        }

        /// <summary>
        /// Get all agents in a network
        /// </summary>
        /// <param name="networkId">Network identifier</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of agents in the network</returns>
        public async Task<List<GlobalAgentInfo>> GetNetworkAgentsAsync(string networkId, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // The network identifier is placed into the query string as given.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/getnetworkagents?networkId={networkId}";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The null-coalescing fallback means callers always get a list. An empty list
                    // can mean an empty network, a non-2xx reply or a caught exception.
                    return JsonConvert.DeserializeObject<List<GlobalAgentInfo>>(json) ?? new List<GlobalAgentInfo>();
                }

                return new List<GlobalAgentInfo>();
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error getting network agents: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "GetNetworkAgents"));
                return new List<GlobalAgentInfo>();
            }
        }

        /// <summary>
        /// Get network topology information
        /// </summary>
        /// <param name="networkId">Network identifier</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Network topology information</returns>
        public async Task<NetworkTopology?> GetNetworkTopologyAsync(string networkId, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // Uses the same query shape as the agent listing, but the reply is deserialized as
                // a topology.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/getnetworktopology?networkId={networkId}";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A 2xx reply with a "null" body returns null, the same result as a failure.
                    return JsonConvert.DeserializeObject<NetworkTopology>(json);
                }

                return null;
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error getting network topology: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "GetNetworkTopology"));
                return null;
            }
        }

        /// <summary>
        /// Find optimal route between two agents
        /// </summary>
        /// <param name="sourceDeviceHash">Source agent device hash</param>
        /// <param name="targetDeviceHash">Target agent device hash</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Recommended route for message delivery</returns>
        public async Task<MessageRoute?> FindRouteAsync(string sourceDeviceHash, string targetDeviceHash, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // Both hashes go into the query string, as source and target, without further
                // processing.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/findroute?source={sourceDeviceHash}&target={targetDeviceHash}";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Returns whatever route the registry describes; this client does no route
                    // selection.
                    return JsonConvert.DeserializeObject<MessageRoute>(json);
                }

                return null;
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error finding route: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "FindRoute"));
                return null;
            }
        }

        /// <summary>
        /// Get available bridge agents for cross-network communication
        /// </summary>
        /// <param name="sourceNetworkId">Source network identifier (optional)</param>
        /// <param name="targetNetworkId">Target network identifier (optional)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of available bridge agents</returns>
        public async Task<List<GlobalAgentInfo>> GetBridgeAgentsAsync(string? sourceNetworkId = null, string? targetNetworkId = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // The relative path is built first and prefixed with the base URL only when the
                // request is created.
                var url = "/GlobalRegistry/getbridgeagents";
                var queryParams = new List<string>();
                // Null and empty are treated alike and leave out the parameter. Only source "n1"
                // gives "?source=n1", both give "?source=n1&target=n2", and neither gives no query
                // string at all.
                if (!string.IsNullOrEmpty(sourceNetworkId)) queryParams.Add($"source={sourceNetworkId}");
                if (!string.IsNullOrEmpty(targetNetworkId)) queryParams.Add($"target={targetNetworkId}");
                if (queryParams.Count > 0) url += "?" + string.Join("&", queryParams);

                var client = SharedClient;
                // The base URL is joined here with the path and query built above.
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, $"{_config.RegistryUrl}{url}");
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Like the network listing, this never returns null. Failures and empty
                    // results both come back as an empty list.
                    return JsonConvert.DeserializeObject<List<GlobalAgentInfo>>(json) ?? new List<GlobalAgentInfo>();
                }

                return new List<GlobalAgentInfo>();
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error getting bridge agents: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "GetBridgeAgents"));
                return new List<GlobalAgentInfo>();
            }
        }

        /// <summary>
        /// Subscribe to real-time agent updates
        /// </summary>
        /// <param name="deviceHash">Device hash to subscribe to updates for</param>
        /// <param name="onAgentUpdated">Callback for agent update notifications</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if subscription started successfully</returns>
        public async Task<bool> SubscribeToAgentUpdatesAsync(string deviceHash, Func<GlobalAgentInfo, Task> onAgentUpdated, CancellationToken cancellationToken = default)
        {
            LoggingHelper<GlobalRegistryClient>.LogWarning("Agent update subscriptions not yet implemented", false);
            return false;
        }

        /// <summary>
        /// Subscribe to network topology updates
        /// </summary>
        /// <param name="networkId">Network to subscribe to updates for</param>
        /// <param name="onNetworkUpdated">Callback for network update notifications</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if subscription started successfully</returns>
        public async Task<bool> SubscribeToNetworkUpdatesAsync(string networkId, Func<NetworkTopology, Task> onNetworkUpdated, CancellationToken cancellationToken = default)
        {
            LoggingHelper<GlobalRegistryClient>.LogWarning("Network update subscriptions not yet implemented", false);
            return false;
        }

        /// <summary>
        /// Get registry statistics
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Global registry statistics</returns>
        public async Task<GlobalRegistryStats> GetRegistryStatsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // Has no parameters; the statistics are for the registry as a whole.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/getregistrystats";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Every failure path returns a default-constructed stats object. Default
                    // values look the same as a real empty registry unless the caller watches the
                    // Error event.
                    return JsonConvert.DeserializeObject<GlobalRegistryStats>(json) ?? new GlobalRegistryStats();
                }

                return new GlobalRegistryStats();
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error getting registry stats: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "GetRegistryStats"));
                return new GlobalRegistryStats();
            }
        }

        /// <summary>
        /// Test connectivity to the global registry
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if registry is accessible</returns>
        public async Task<bool> TestConnectivityAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // Any 2xx reply from the ping endpoint counts as reachable, and the body is never
                // read.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/ping";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
                // This check does not change IsConnected or raise Connected or Disconnected,
                // whatever it finds.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                // Logged only; Error is not raised, so subscribers never hear about failed
                // connectivity probes.
                LoggingHelper<GlobalRegistryClient>.LogError($"Connectivity test failed: {ex.Message}", false);
                return false;
            }
        }

        /// <summary>
        /// Gets the current health status of the GlobalRegistry.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Current health status of the registry</returns>
        public async Task<RegistryHealthStatus> GetHealthStatusAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // The call is made even when this agent has not registered, and the result
                // reflects the registry itself.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/gethealthstatus";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A 2xx reply with a "null" body falls back to a new status object holding
                    // that type's defaults.
                    return JsonConvert.DeserializeObject<RegistryHealthStatus>(json) ?? new RegistryHealthStatus();
                }
                // The status enum is formatted by name. A 503 reply, for example, gives IsHealthy
                // false and Status "HTTP ServiceUnavailable".
                return new RegistryHealthStatus { IsHealthy = false, Status = $"HTTP {response.StatusCode}" };
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error getting health status: {ex.Message}", false);
                // The exception message becomes the Status text, and no Error event is raised.
                return new RegistryHealthStatus { IsHealthy = false, Status = ex.Message };
            }
        }

        /// <summary>
        /// Claim exclusive regional scan lock for intensive network operations
        /// </summary>
        /// <param name="deviceHash">Device hash of the agent requesting the lock</param>
        /// <param name="lockDurationMinutes">Duration of the lock in minutes</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if lock acquired successfully, false if already held by another agent</returns>
        public async Task<bool> ClaimRegionalScanLockAsync(string deviceHash, int lockDurationMinutes = 60, CancellationToken cancellationToken = default)
        {
            try
            {
                // The lock type is fixed, the duration is passed through unchecked with 60 minutes
                // as the default, and the timestamp is the client's UTC clock.
                var lockRequest = new
                {
                    DeviceHash = deviceHash,
                    LockType = "RegionalScan",
                    DurationMinutes = lockDurationMinutes,
                    Timestamp = DateTime.UtcNow
                };

                var client = SharedClient;
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/claimlock";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Post, requestUrl);
                httpRequest.Content = new StringContent(
                    JsonConvert.SerializeObject(lockRequest),
                    System.Text.Encoding.UTF8,
                    "application/json");

                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Deserializing to dynamic gives a loosely typed JSON object, so the next line
                    // looks up its success member at run time.
                    var lockResponse = JsonConvert.DeserializeObject<dynamic>(responseJson);
                    
                    // {"success":true} gives true. {"success":false}, {} or a null body compare
                    // unequal to true and give false.
                    bool success = lockResponse?.success == true;
                    
                    if (success)
                    {
                        LoggingHelper<GlobalRegistryClient>.LogInformation($"Regional scan lock claimed successfully by {deviceHash}", false);
                    }
                    else
                    {
                        // Every 2xx reply without success set to true is logged as contention,
                        // whatever the reason the server declined.
                        LoggingHelper<GlobalRegistryClient>.LogInformation($"Regional scan lock already held by another agent", false);
                    }
                    
                    return success;
                }

                // A non-2xx reply gives false, the same result as a lock held by someone else.
                // Only the warning log tells them apart.
                LoggingHelper<GlobalRegistryClient>.LogWarning($"Failed to claim regional scan lock: {response.StatusCode}", false);
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error claiming regional scan lock: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "ClaimRegionalScanLock"));
                return false;
            }
        }

        /// <summary>
        /// Get current regional scan lock status
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Lock status information or null if error occurs</returns>
        public async Task<RegionalScanLockStatus?> GetRegionalScanLockStatusAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // The lock type is fixed in the query, so this reads only the RegionalScan lock.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/getlockstatus?lockType=RegionalScan";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Get, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Returns the deserialized status, or null for a "null" body, a non-2xx reply
                    // or an exception.
                    return JsonConvert.DeserializeObject<RegionalScanLockStatus>(json);
                }

                return null;
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error getting regional scan lock status: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "GetRegionalScanLockStatus"));
                return null;
            }
        }

        /// <summary>
        /// Release the regional scan lock
        /// </summary>
        /// <param name="deviceHash">Device hash of the agent releasing the lock</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if lock released successfully</returns>
        public async Task<bool> ReleaseRegionalScanLockAsync(string deviceHash, CancellationToken cancellationToken = default)
        {
            try
            {
                var client = SharedClient;
                // The lock type and the releasing agent's hash both go in the query, and DELETE
                // carries no body.
                var requestUrl = $"{_config.RegistryUrl}/GlobalRegistry/releaselock?lockType=RegionalScan&deviceHash={deviceHash}";
                
                using var httpRequest = CreateAuthenticatedRequest(HttpMethod.Delete, requestUrl);
                var response = await client.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    LoggingHelper<GlobalRegistryClient>.LogInformation($"Regional scan lock released by {deviceHash}", false);
                    // Any 2xx reply counts as released, and the body is not inspected.
                    return true;
                }

                // A non-2xx reply gives false with only a warning, and no Error event.
                LoggingHelper<GlobalRegistryClient>.LogWarning($"Failed to release regional scan lock: {response.StatusCode}", false);
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<GlobalRegistryClient>.LogError($"Error releasing regional scan lock: {ex.Message}", false);
                Error?.Invoke(this, new RegistryErrorEventArgs(ex, "ReleaseRegionalScanLock"));
                return false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread each heartbeat period. The timer keeps a fixed period, so a
        /// slow heartbeat, which can last up to the 60-second client timeout, may overlap the next
        /// one. SendHeartbeatAsync catches its own exceptions, so none escapes this callback.
        /// </summary>
        private async void SendPeriodicHeartbeat(object? state)
        {
            // Stays silent until a successful registration has stored the assigned hash.
            if (!string.IsNullOrEmpty(_currentDeviceHash))
            {
                await SendHeartbeatAsync(_currentDeviceHash);
            }
        }

        private async void PerformPeriodicDiscovery(object? state)
        {
        }

        /// <summary>
        /// Makes Dispose idempotent: a second call does nothing and logs nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // Disposing stops future callbacks, but a heartbeat already in flight still runs
                // to completion and may raise events.
                _heartbeatTimer?.Dispose();
                _discoveryTimer?.Dispose();
                // Note: SharedClient is static and managed by .NET runtime
                // Individual instances should NOT dispose the shared client
                _disposed = true;
                // The shared HttpClient stays usable after this, so request methods can still be
                // called on a disposed instance.
                LoggingHelper<GlobalRegistryClient>.LogInformation("GlobalRegistryClient disposed", false);
            }
        }
    }
}
