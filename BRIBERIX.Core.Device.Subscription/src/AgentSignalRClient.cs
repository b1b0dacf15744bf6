/*
 * Connects to the server's agentHub over SignalR, registers this client's agent hash there, and
 * turns incoming hub calls into .NET events. Outgoing messages go out as HTTP requests through
 * HttpHelper, not over the hub. Every send first runs EnsureConnectionAsync, which either starts
 * the connection through the single-start gate in StartConnectionAsync or probes a live connection
 * with RegisterAgent. SendCommandAsync pairs an outgoing direct message with the next
 * SendResultToCaller reply from the same agent, holding a static per-agent semaphore while it
 * waits. The BroadcastCommandAsync overloads run that in parallel across many agents, and
 * StopConnectionAsync and the dispose methods tear the connection down.
 */
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Text.Json;

namespace BRIBERIX.Core.Device.Subscription
{
    /// <summary>
    /// Each instance owns one hub connection. The command gates are static, so two instances in one
    /// process that send commands to the same agent hash still wait on each other.
    /// </summary>
    public class AgentSignalRClient : IAsyncDisposable, IDisposable
    {
        /// <summary>
        /// Built once in the constructor and reused across every stop and restart. Only
        /// DisposeAsync disposes it.
        /// </summary>
        private readonly HubConnection _hubConnection;
        /// <summary>
        /// This is the hash sent with RegisterAgent and put in the Caller field of the plain send
        /// methods. SendCommandAsync takes Caller from the request dictionary instead.
        /// </summary>
        private readonly string _classOwnerRegisteredAgentHash;

        // Events for different message types
        public event MessageReceivedHandler? OnMessageReceived;
        public event ScaleReadingReceivedHandler? OnScaleReadingReceived;
        public event DirectMessageReceivedHandler? OnDirectMessageReceived;
        public event SystemDirectMessageReceivedHandler? OnSystemDirectMessageReceived;
        public event TableChangeReceivedHandler? OnTableChangeReceived;
        public event PortalMessageReceivedHandler? OnPortalMessageReceived;
        /// <summary>
        /// Raised for every SendResultToCaller reply, including the ones a pending SendCommandAsync
        /// is also waiting for.
        /// </summary>
        public event ResultReceivedHandler? OnResultReceived;

        private readonly object _lockObject = new();
        /// <summary>
        /// With a capacity of one, StartConnectionAsync calls run one after another.
        /// EnsureConnectionAsync also goes through it, so sends that race on a cold connection
        /// queue here.
        /// </summary>
        private readonly SemaphoreSlim _startLock = new(1, 1);
        /// <summary>
        /// One gate per target agent: a SendResultToCaller reply names only the agent that sent it,
        /// not the command it answers, so one command at a time waits on each agent.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _commandGates = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only after the hub connection has been disposed, so a second Dispose or DisposeAsync
        /// call returns early.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// The API key travels in the hub URL's query string. Nothing connects here; the connection
        /// opens on StartConnectionAsync or on the first send.
        /// </summary>
        public AgentSignalRClient(string apiKey, string classOwnerRegisteredAgentHash)
        {
            _classOwnerRegisteredAgentHash = classOwnerRegisteredAgentHash;

            // Automatic reconnect retries after 0, 2, 10 and 30 seconds and then gives up and
            // raises Closed. After that the connection stays Disconnected until the next
            // EnsureConnectionAsync call starts it again.
            _hubConnection = new HubConnectionBuilder()
                .WithUrl($"{ApiHelper.BaseAddress}/agentHub?apiKey={apiKey}", options =>
                {
                    // Gives the SignalR transport an HttpClientHandler instance of its own,
                    // separate from whatever HttpHelper uses for the sends.
                    options.HttpMessageHandlerFactory = _ => new HttpClientHandler();
                    options.Headers.Add("User-Agent", "BRIBERIX-Agent-SignalR-Client");
                })
                .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30) })
                .Build();

            // Handlers are added before any start, so a hub call that arrives right after
            // connecting already has a receiver.
            RegisterMessageHandlers();
        }

        /// <summary>
        /// Binds each of the seven hub method names to its event and forwards both string arguments
        /// unchanged. What a subscriber throws is caught and logged, so it does not propagate into
        /// SignalR's dispatch. Subscribers after the one that threw in the same multicast event are
        /// not called. StopConnectionAsync calls this again after removing the names.
        /// </summary>
        private void RegisterMessageHandlers()
        {
            // The method names come from SubscriptionMessageEnum. The Remove calls in
            // StopConnectionAsync and the temporary handler in SendCommandAsync use the same
            // constants, so any change to a name must match in all of them.
            _hubConnection.On<string, string>(SubscriptionMessageEnum.ReceiveMessage, (agentHash, message) =>
            {
                try
                {
                    OnMessageReceived?.Invoke(agentHash, message);
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentSignalRClient>.LogError($"Error handling ReceiveMessage from {agentHash}: {ex.Message}", false);
                }
            });

            _hubConnection.On<string, string>(SubscriptionMessageEnum.ReceiveScaleReading, (agentHash, scaleData) =>
            {
                try
                {
                    OnScaleReadingReceived?.Invoke(agentHash, scaleData);
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentSignalRClient>.LogError($"Error handling ReceiveScaleReading from {agentHash}: {ex.Message}", false);
                }
            });

            _hubConnection.On<string, string>(SubscriptionMessageEnum.ReceiveDirectMessage, (agentHash, message) =>
            {
                try
                {
                    OnDirectMessageReceived?.Invoke(agentHash, message);
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentSignalRClient>.LogError($"Error handling ReceiveDirectMessage from {agentHash}: {ex.Message}", false);
                }
            });

            _hubConnection.On<string, string>(SubscriptionMessageEnum.SystemDirectMessage, (agentHash, message) =>
            {
                try
                {
                    OnSystemDirectMessageReceived?.Invoke(agentHash, message);
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentSignalRClient>.LogError($"Error handling SystemDirectMessage from {agentHash}: {ex.Message}", false);
                }
            });

            // For this hub method the first argument is handed to subscribers as a table name, not
            // as an agent hash.
            _hubConnection.On<string, string>(SubscriptionMessageEnum.BroadcastTableChange, (tableName, changeData) =>
            {
                try
                {
                    OnTableChangeReceived?.Invoke(tableName, changeData);
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentSignalRClient>.LogError($"Error handling BroadcastTableChange for table {tableName}: {ex.Message}", false);
                }
            });

            // Here the first argument is handed on as a user hash.
            _hubConnection.On<string, string>(SubscriptionMessageEnum.ReceivePortalMessage, (userHash, message) =>
            {
                try
                {
                    OnPortalMessageReceived?.Invoke(userHash, message);
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentSignalRClient>.LogError($"Error handling ReceivePortalMessage for user {userHash}: {ex.Message}", false);
                }
            });

            // SendCommandAsync adds a temporary handler for this same name, so a reply it is
            // waiting for reaches both that handler and this event.
            _hubConnection.On<string, string>(SubscriptionMessageEnum.SendResultToCaller, (agentHash, result) =>
            {
                try
                {
                    OnResultReceived?.Invoke(agentHash, result);
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentSignalRClient>.LogError($"Error handling SendResultToCaller from {agentHash}: {ex.Message}", false);
                }
            });
        }

        /// <summary>
        /// Starts one connection at a time: a caller that comes while another start runs waits for
        /// it, so its send does not go out before this agent is registered and its reply is missed.
        /// </summary>
        public async Task StartConnectionAsync()
        {
            await _startLock.WaitAsync();
            // The semaphore is released in finally, so a start that throws after all its retries
            // does not block later starts.
            try { await StartConnectionOnceAsync(); }
            finally { _startLock.Release(); }
        }

        private async Task StartConnectionOnceAsync()
        {
            // Only a Disconnected connection is started. While it is Reconnecting, this returns at
            // once without waiting for the connection.
            if (_hubConnection.State == HubConnectionState.Disconnected)
            {
                // Makes up to three attempts. After a failed attempt n it waits 2^n × 5 seconds:
                // 10 s after the first and 20 s after the second. The third failure throws instead
                // of waiting. With the 90 s start and 30 s register limits, one call can take
                // about 3 × 120 + 30 = 390 seconds in the worst case.
                int retryCount = 0;
                const int maxRetries = 3;

                while (retryCount < maxRetries)
                {
                    try
                    {
                        LoggingHelper<AgentSignalRClient>.LogInformation(
                            $"Starting SignalR connection for caller {_classOwnerRegisteredAgentHash} (attempt {retryCount + 1}/{maxRetries}) to {ApiHelper.BaseAddress}/agentHub",
                            false);

                        // Set up connection event handlers only on first attempt
                        if (retryCount == 0)
                        {
                            // The lifecycle handlers are attached on the first attempt of a start,
                            // so retries inside the same call do not attach them again. The Closed
                            // handler only logs.
                            _hubConnection.Closed += async (error) =>
                            {
                                LoggingHelper<AgentSignalRClient>.LogWarning(
                                    $"SignalR connection closed for caller {_classOwnerRegisteredAgentHash}. Error: {error?.Message ?? "No error"}",
                                    false);
                            };

                            _hubConnection.Reconnecting += (error) =>
                            {
                                LoggingHelper<AgentSignalRClient>.LogInformation(
                                    $"SignalR reconnecting for caller {_classOwnerRegisteredAgentHash}. Error: {error?.Message ?? "No error"}",
                                    false);
                                return Task.CompletedTask;
                            };

                            // A reconnect gives the hub a new connection ID, so RegisterAgent is
                            // called again. A failure here is only logged, and the next
                            // EnsureConnectionAsync probe calls RegisterAgent once more.
                            _hubConnection.Reconnected += async (connectionId) =>
                            {
                                LoggingHelper<AgentSignalRClient>.LogInformation(
                                    $"SignalR reconnected for caller {_classOwnerRegisteredAgentHash}. Connection ID: {connectionId}",
                                    false);

                                // Re-register after reconnection
                                try
                                {
                                    await _hubConnection.InvokeAsync("RegisterAgent", _classOwnerRegisteredAgentHash);
                                    LoggingHelper<AgentSignalRClient>.LogInformation(
                                        $"Successfully re-registered caller {_classOwnerRegisteredAgentHash} after reconnection",
                                        false);
                                }
                                catch (Exception ex)
                                {
                                    LoggingHelper<AgentSignalRClient>.LogWarning(
                                        $"Failed to re-register after reconnection for caller {_classOwnerRegisteredAgentHash}: {ex.Message}",
                                        false);
                                }
                            };
                        }

                        // Create timeout cancellation token for the connection attempt
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90)); // 90 second timeout per attempt

                        // Start the connection
                        await _hubConnection.StartAsync(cts.Token);

                        // Register with timeout as well
                        using var registerCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

                        // Registration follows a completed StartAsync. Callers waiting on
                        // StartConnectionAsync therefore send only after the hub knows this agent.
                        await _hubConnection.InvokeAsync("RegisterAgent", _classOwnerRegisteredAgentHash, registerCts.Token);
                        LoggingHelper<AgentSignalRClient>.LogInformation(
                            $"Successfully registered caller {_classOwnerRegisteredAgentHash} with hub",
                            false);
                        break; // Exit the retry loop on success
                    }
                    catch (OperationCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
                    {
                        // The filter lets only cancellations whose token was actually cancelled,
                        // such as these timeout tokens, land here. The last timeout becomes a
                        // TimeoutException with the cancellation as its inner exception.
                        retryCount++;
                        LoggingHelper<AgentSignalRClient>.LogWarning(
                            $"SignalR connection timeout for caller {_classOwnerRegisteredAgentHash} (attempt {retryCount}/{maxRetries}): {ex.Message}",
                            false);

                        if (retryCount >= maxRetries)
                        {
                            LoggingHelper<AgentSignalRClient>.LogError(
                                $"Failed to start SignalR connection after {maxRetries} timeout attempts for caller {_classOwnerRegisteredAgentHash}. Server may be unreachable at {ApiHelper.BaseAddress}",
                                false);
                            throw new TimeoutException($"SignalR connection timed out after {maxRetries} attempts to {ApiHelper.BaseAddress}/agentHub", ex);
                        }

                        // Wait before retrying with exponential backoff
                        var delay = TimeSpan.FromSeconds(Math.Pow(2, retryCount) * 5);
                        LoggingHelper<AgentSignalRClient>.LogInformation(
                            $"Waiting {delay.TotalSeconds} seconds before retry...",
                            false);
                        await Task.Delay(delay);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is retried with the same backoff, and the third one is
                        // rethrown with its original stack.
                        retryCount++;
                        LoggingHelper<AgentSignalRClient>.LogWarning(
                            $"SignalR connection failed for caller {_classOwnerRegisteredAgentHash} (attempt {retryCount}/{maxRetries}): {ex.Message}",
                            false);

                        if (retryCount >= maxRetries)
                        {
                            LoggingHelper<AgentSignalRClient>.LogError(
                                $"Failed to start SignalR connection after {maxRetries} attempts for caller {_classOwnerRegisteredAgentHash}: {ex.Message}",
                                false);
                            throw;
                        }

                        // Wait before retrying with exponential backoff
                        var delay = TimeSpan.FromSeconds(Math.Pow(2, retryCount) * 5);
                        LoggingHelper<AgentSignalRClient>.LogInformation(
                            $"Waiting {delay.TotalSeconds} seconds before retry...",
                            false);
                        await Task.Delay(delay);
                    }
                }
            }
        }

        /// <summary>
        /// Safely extracts Caller from messageRequest dictionary with null/empty check
        /// </summary>
        private static string GetSafeCaller(Dictionary<string, string>? messageRequest, string defaultValue = "UNKNOWN")
        {
            // A null dictionary, a missing key or a whitespace value all return the default. For
            // example, {"Caller":"  "} gives "UNKNOWN".
            if (messageRequest?.TryGetValue("Caller", out string? caller) == true &&
                !string.IsNullOrWhiteSpace(caller))
            {
                return caller;
            }

            return defaultValue;
        }

        /// <summary>
        /// Unlike the direct-message methods, this does not validate agentHash, and a null hash is
        /// logged as ALL. The request goes out through HttpHelper.Send, not through the hub
        /// connection.
        /// </summary>
        public async Task SendMessageAsync(string agentHash, string message, int level = 1)
        {
            await EnsureConnectionAsync();

            // HttpHelper.API_KEY is static, so every send sets it to the admin key right before
            // sending. Any other code using HttpHelper in the process sees the same value.
            HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;

            SendAgentMessageRequest request = new SendAgentMessageRequest()
            {
                Caller = this._classOwnerRegisteredAgentHash,
                AgentHash = agentHash,
                Method = SubscriptionMessageEnum.ReceiveMessage, 
                Level = level,
                Message = message
            };

            await HttpHelper.Send(request);

            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"Sent general message to agent {agentHash ?? "ALL"}: {message}",
                false);
        }

        /// <summary>
        /// Follows the same path as SendMessageAsync, with the ReceiveScaleReading method and no
        /// check on agentHash.
        /// </summary>
        public async Task SendScaleReadingAsync(string agentHash, string scaleData, int level = 1)
        {
            await EnsureConnectionAsync();

            HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;

            SendAgentMessageRequest request = new SendAgentMessageRequest()
            {
                Caller = this._classOwnerRegisteredAgentHash,
                AgentHash = agentHash,
                Method = SubscriptionMessageEnum.ReceiveScaleReading, 
                Level = level, 
                Message = scaleData
            };

            await HttpHelper.Send(request);

            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"Sent scale reading to agent {agentHash ?? "ALL"}: {scaleData}",
                false);
        }

        /// <summary>
        /// Rejects a null or blank hash before touching the connection, so a bad argument never
        /// triggers a connect.
        /// </summary>
        public async Task SendDirectMessageAsync(string agentHash, string directMessage, int level = 1)
        {
            if (string.IsNullOrWhiteSpace(agentHash))
                throw new ArgumentException("Agent hash is required for direct messages", nameof(agentHash));

            await EnsureConnectionAsync();

            HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;

            SendAgentMessageRequest request = new SendAgentMessageRequest()
            {
                Caller = this._classOwnerRegisteredAgentHash,
                AgentHash = agentHash,
                Method = SubscriptionMessageEnum.ReceiveDirectMessage,
                Level = level,
                Message = directMessage
            };

            await HttpHelper.Send(request);

            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"Sent direct message to agent {agentHash}: {directMessage}",
                false);
        }

        /// <summary>
        /// Same checks as SendDirectMessageAsync. The log line leaves out the command text.
        /// </summary>
        public async Task SendSystemDirectMessageAsync(string agentHash, string systemCommand, int level = 1)
        {
            if (string.IsNullOrWhiteSpace(agentHash))
                throw new ArgumentException("Agent hash is required for system direct messages", nameof(agentHash));

            await EnsureConnectionAsync();

            HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;

            SendAgentMessageRequest request = new SendAgentMessageRequest()
            {
                Caller = this._classOwnerRegisteredAgentHash,
                AgentHash = agentHash,
                Method = SubscriptionMessageEnum.SystemDirectMessage,
                Level = level,
                Message = systemCommand
            };

            await HttpHelper.Send(request);

            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"Sent system direct command to agent {agentHash}",
                false);
        }

        /// <summary>
        /// AgentHash is null, and the table name travels inside the message JSON. Table "Orders"
        /// with changeData "x" gives the Message {"TableName":"Orders","ChangeData":"x"}.
        /// </summary>
        public async Task BroadcastTableChangeAsync(string tableName, string changeData, int level = 1)
        {
            await EnsureConnectionAsync();

            HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;

            SendAgentMessageRequest request = new SendAgentMessageRequest()
            {
                Caller = this._classOwnerRegisteredAgentHash,
                AgentHash = null, 
                Method = SubscriptionMessageEnum.BroadcastTableChange,
                Level = level,
                Message = Newtonsoft.Json.JsonConvert.SerializeObject(new { TableName = tableName, ChangeData = changeData })
            };

            await HttpHelper.Send(request);

            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"Broadcasted table change for {tableName}: {changeData}",
                false);
        }

        /// <summary>
        /// The user hash goes into the request's AgentHash field, with the ReceivePortalMessage
        /// method.
        /// </summary>
        public async Task SendPortalMessageAsync(string userHash, string portalMessage, int level = 1)
        {
            if (string.IsNullOrWhiteSpace(userHash))
                throw new ArgumentException("User hash is required for portal messages", nameof(userHash));

            await EnsureConnectionAsync();

            HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;

            SendAgentMessageRequest request = new SendAgentMessageRequest()
            {
                Caller = this._classOwnerRegisteredAgentHash,
                AgentHash = userHash, 
                Method = SubscriptionMessageEnum.ReceivePortalMessage,
                Level = level,
                Message = portalMessage
            };

            await HttpHelper.Send(request);

            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"Sent portal message to user {userHash}: {portalMessage}",
                false);
        }

        /// <summary>
        /// A peer waiting in SendCommandAsync parses result as a JSON array of objects, or else as
        /// a single object. Any other shape makes that peer's call fail.
        /// </summary>
        public async Task SendResultToCallerAsync(string callerHash, string result, int level = 1)
        {
            if (string.IsNullOrWhiteSpace(callerHash))
                throw new ArgumentException("Caller hash is required for result messages", nameof(callerHash));

            await EnsureConnectionAsync();

            HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;

            SendAgentMessageRequest request = new SendAgentMessageRequest()
            {
                Caller = this._classOwnerRegisteredAgentHash,
                AgentHash = callerHash,
                Method = SubscriptionMessageEnum.SendResultToCaller,
                Level = level,
                Message = result
            };

            await HttpHelper.Send(request);

            LoggingHelper<AgentSignalRClient>.LogInformation(
                $"Sent result to caller {callerHash}: {result}",
                false);
        }

        /// <summary>
        /// There are two paths. If the connection is not Connected, it starts once through
        /// StartConnectionAsync and returns without probing. If it is Connected, it calls
        /// RegisterAgent with a 10 s limit as a probe. There are up to three attempts; after a
        /// failure it stops the connection, waits 2^n × 2 seconds, and the third failure is thrown.
        /// </summary>
        private async Task EnsureConnectionAsync()
        {
            // Quick retry mechanism for connection health checks
            int retryCount = 0;
            const int maxRetries = 3;

            while (retryCount < maxRetries)
            {
                try
                {
                    // Reconnecting also counts as not Connected. StartConnectionOnceAsync returns
                    // at once in that state, so this loop breaks while the connection is still
                    // down and the send goes ahead.
                    if (_hubConnection.State != HubConnectionState.Connected)
                    {
                        LoggingHelper<AgentSignalRClient>.LogInformation(
                            $"Connection state is {_hubConnection.State}, attempting to start connection for caller {_classOwnerRegisteredAgentHash}",
                            false);
                        // A TimeoutException from the start is not an OperationCanceledException,
                        // so it falls into the general catch below and is retried.
                        await StartConnectionAsync();
                        break;
                    }

                    // Test the connection with re-registration (lightweight ping with timeout)
                    using var testCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

                    await _hubConnection.InvokeAsync("RegisterAgent", _classOwnerRegisteredAgentHash, testCts.Token);
                    break; // Connection is healthy, we're done
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
                {
                    retryCount++;
                    LoggingHelper<AgentSignalRClient>.LogWarning(
                        $"Connection health check timeout {retryCount}/{maxRetries} for caller {_classOwnerRegisteredAgentHash}: {ex.Message}",
                        false);

                    if (retryCount >= maxRetries)
                    {
                        LoggingHelper<AgentSignalRClient>.LogError(
                            $"Failed to establish healthy SignalR connection after {maxRetries} timeout attempts for caller {_classOwnerRegisteredAgentHash}",
                            false);
                        throw new TimeoutException($"SignalR connection health check timed out after {maxRetries} attempts", ex);
                    }

                    // Force stop the connection before retry on timeout
                    try
                    {
                        // The stop puts the connection back in Disconnected, so the next pass
                        // takes the start path. A stop error is only logged.
                        if (_hubConnection.State != HubConnectionState.Disconnected)
                        {
                            using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                            await _hubConnection.StopAsync(stopCts.Token);
                        }
                    }
                    catch (Exception stopEx)
                    {
                        // Only log errors when stopping connection during retry
                        LoggingHelper<AgentSignalRClient>.LogWarning(
                            $"Error stopping connection during retry: {stopEx.Message}",
                            false);
                    }

                    // After the first timeout the wait is 2^1 × 2 = 4 s, and after the second it
                    // is 8 s. The third timeout throws before reaching this line.
                    var delay = TimeSpan.FromSeconds(Math.Pow(2, retryCount) * 2);
                    await Task.Delay(delay);
                }
                catch (Exception ex)
                {
                    retryCount++;
                    LoggingHelper<AgentSignalRClient>.LogWarning(
                        $"Connection attempt {retryCount}/{maxRetries} failed for caller {_classOwnerRegisteredAgentHash}: {ex.Message}",
                        false);

                    if (retryCount >= maxRetries)
                    {
                        LoggingHelper<AgentSignalRClient>.LogError(
                            $"Failed to establish SignalR connection after {maxRetries} attempts for caller {_classOwnerRegisteredAgentHash}",
                            false);
                        throw;
                    }

                    // Force stop the connection before retry
                    try
                    {
                        // Same stop-then-retry step as the timeout branch, so a failed start or
                        // probe is followed by a fresh start.
                        if (_hubConnection.State != HubConnectionState.Disconnected)
                        {
                            using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                            await _hubConnection.StopAsync(stopCts.Token);
                        }
                    }
                    catch (Exception stopEx)
                    {
                        // Only log errors when stopping connection during retry
                        LoggingHelper<AgentSignalRClient>.LogWarning(
                            $"Error stopping connection during retry: {stopEx.Message}",
                            false);
                    }

                    // The same 4 s, then 8 s, waits apply here.
                    var delay = TimeSpan.FromSeconds(Math.Pow(2, retryCount) * 2);
                    await Task.Delay(delay);
                }
            }
        }

        /// <summary>
        /// Returns an empty list for null or empty targets. Each agent gets its own
        /// SendCommandAsync call with a copy of the request whose Caller is that agent's hash. An
        /// agent that times out, throws or replies with nothing adds no entries. Failures never
        /// reach the caller; the result holds whatever replies arrived.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> BroadcastCommandAsync(Dictionary<string, string> messageRequest, string[] targetAgentHashes, int timeoutMilliseconds = 100000)
        {
            List<Dictionary<string, object>> allResponses = new List<Dictionary<string, object>>();
            // Guards allResponses, because the per-agent lambdas add to it from continuations that
            // run in parallel.
            object responseLock = new object();

            try
            {
                if (targetAgentHashes == null || targetAgentHashes.Length == 0)
                {
                    return allResponses;
                }

                // The per-agent timeout below splits the overall budget evenly and clamps it to
                // 5–60 s. For example, 100000 ms over 4 agents gives 25000, over 50 agents 2000 is
                // raised to 5000, and over 1 agent 100000 is lowered to 60000.
                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"Targeting {targetAgentHashes.Length} specific agents for broadcast",
                    true);

                // Create tasks that run in parallel for each target agent
                int perAgentTimeout = Math.Min(60000, Math.Max(5000, timeoutMilliseconds / Math.Max(targetAgentHashes.Length, 1)));

                // Use parallel execution: all target agents run asynchronously at once
                var tasks = targetAgentHashes.Select(async agentHash =>
                {
                    try
                    {
                        // Create a copy of the message request and set the caller to the specific agent
                        var agentCommand = new Dictionary<string, string>(messageRequest)
                        {
                            ["Caller"] = agentHash  // Use individual agent as target
                        };

                        // Send command to this specific agent
                        var agentResponses = await SendCommandAsync(agentHash, agentCommand, perAgentTimeout);

                        // A null list (from a reply of JSON null) or an empty list adds nothing.
                        // Non-empty lists are tagged and merged under the lock.
                        if (agentResponses != null && agentResponses.Count > 0)
                        {
                            lock (responseLock)
                            {
                                // Add source agent information to each response
                                foreach (var response in agentResponses)
                                {
                                    // A source_agent_hash that is already in a reply is left as
                                    // sent.
                                    if (!response.ContainsKey("source_agent_hash"))
                                    {
                                        response["source_agent_hash"] = agentHash;
                                    }
                                }
                                allResponses.AddRange(agentResponses);
                            }
                        }

                        return agentResponses ?? new List<Dictionary<string, object>>();
                    }
                    catch (TimeoutException)
                    {
                        // The per-agent timeout, or any other failure, gives no entries for that
                        // agent, and the broadcast carries on with the others.
                        return new List<Dictionary<string, object>>();
                    }
                    catch (Exception)
                    {
                        return new List<Dictionary<string, object>>();
                    }
                });

                // Wait for all parallel agent tasks to complete (or timeout)
                try
                {
                    // Task.WhenAll enumerates the lazy Select here, and that enumeration is what
                    // starts every send. Enumerating tasks a second time would send every command
                    // again.
                    using var cts = new CancellationTokenSource(timeoutMilliseconds);
                    // If the overall timeout fires first, WaitAsync stops waiting. The per-agent
                    // tasks are not cancelled and keep running under their own timeouts.
                    await Task.WhenAll(tasks).WaitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Expected - continue with whatever responses we have
                }

                return allResponses;
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-agent lambdas. One example is a timeout
                // below -1, which the CancellationTokenSource constructor rejects.
                LoggingHelper<AgentSignalRClient>.LogError($"Error during targeted broadcast command: {ex.Message}", false);
                return allResponses; // Return whatever responses we managed to collect
            }
        }

        /// <summary>
        /// Broadcasts a command to all registered agents.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> BroadcastCommandAsync(Dictionary<string, string> messageRequest, int timeoutMilliseconds = 100000)
        {
            try
            {
                // Get all available agents
                HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;
                // GetAllAgents is called with the admin key. Any failure is logged and turns into
                // an empty result.
                var allAgents = await HttpHelper.GetAllAgents();

                if (allAgents.Count == 0)
                {
                    return new List<Dictionary<string, object>>();
                }

                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"Found {allAgents.Count} agents for broadcast",
                    true);

                // Convert to array of agent hashes and call the single target method
                var agentHashes = allAgents.Select(agent => agent.Hash).ToArray();
                // The overall timeout passes through unchanged, so each agent's share of it
                // shrinks as more agents are returned.
                return await BroadcastCommandAsync(messageRequest, agentHashes, timeoutMilliseconds);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentSignalRClient>.LogError($"Error getting all agents for broadcast: {ex.Message}", false);
                return new List<Dictionary<string, object>>();
            }
        }

        public async Task<List<Dictionary<string, object>>> BroadcastCommandAsync(Dictionary<string, string> messageRequest, string[] targetAgentHashes, TimeSpan timeout)
        {
            // TotalMilliseconds is truncated to int: 1.5 s gives 1500 and 0.4 ms gives 0.
            return await BroadcastCommandAsync(messageRequest, targetAgentHashes, (int)timeout.TotalMilliseconds);
        }

        public async Task<List<Dictionary<string, object>>> BroadcastCommandAsync(Dictionary<string, string> messageRequest, TimeSpan timeout)
        {
            // The timeout is truncated to whole milliseconds the same way as in the targeted
            // TimeSpan overload.
            return await BroadcastCommandAsync(messageRequest, (int)timeout.TotalMilliseconds);
        }

        public async Task<List<Dictionary<string, object>>> SendCommandAsync(string agentHashToSendTo, Dictionary<string, string> messageRequest, TimeSpan timeout)
        {
            // The timeout is truncated to whole milliseconds the same way before the int overload
            // runs.
            return await SendCommandAsync(agentHashToSendTo, messageRequest, (int)timeout.TotalMilliseconds);
        }

        /// <summary>
        /// Sends messageRequest as a JSON direct message over HTTP and waits for the next
        /// SendResultToCaller reply whose sender matches agentHashToSendTo, ignoring case. The
        /// reply is parsed as a JSON array of objects, or failing that as one object wrapped in a
        /// one-item list. A timeout throws TimeoutException, and a reply that parses neither way
        /// surfaces as an AggregateException from Task.Result.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> SendCommandAsync(string agentHashToSendTo, Dictionary<string, string> messageRequest, int timeoutMilliseconds = 60000)
        {
            var messageReceived = new TaskCompletionSource<List<Dictionary<string, object>>>();
            // The connection is checked before the gate is taken, so a failing
            // EnsureConnectionAsync throws without holding the gate.
            await EnsureConnectionAsync();
            // A second command to the same agent waits here until the first has its reply or has
            // timed out, so each reply completes the command it answers.
            var commandGate = _commandGates.GetOrAdd(agentHashToSendTo, _ => new SemaphoreSlim(1, 1));
            // Gates live in a static dictionary and are never removed, one for each distinct hash
            // seen, compared case-insensitively. "AB" and "ab" share one gate.
            await commandGate.WaitAsync();

            // This handler is added next to the permanent SendResultToCaller handler, so a
            // matching reply fires both: it raises OnResultReceived and it also completes this
            // call. The finally block disposes only this subscription and opens the gate.
            var resultSubscription = _hubConnection.On<string, string>(SubscriptionMessageEnum.SendResultToCaller, (agentHashMessageFrom, message) =>
            {
                // Replies from any other agent are ignored by this handler; only the permanent
                // handler raises OnResultReceived for them.
                if (agentHashMessageFrom.Equals(agentHashToSendTo, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // DateParseHandling.None keeps date-like strings as strings instead of
                        // DateTime. Nested objects and arrays come back as Json.NET JObject and
                        // JArray values inside the dictionaries.
                        var jsonSettings = new JsonSerializerSettings
                        {
                            DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Include
                        };

                        List<Dictionary<string, object>>? result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(message, jsonSettings);
                        // A reply of JSON null deserializes to null and is passed through, so
                        // callers can get a null list. Once the task has completed, TrySetResult
                        // ignores any later matching reply.
                        messageReceived.TrySetResult(result!);
                    }
                    catch
                    {
                        try
                        {
                            var jsonSettings = new JsonSerializerSettings
                            {
                                DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
                                NullValueHandling = Newtonsoft.Json.NullValueHandling.Include
                            };
                            
                            // Fallback for a single object. A reply of {"ok":true} fails as a list
                            // and comes back as a one-item list.
                            Dictionary<string, object>? result = JsonConvert.DeserializeObject<Dictionary<string, object>>(message, jsonSettings);
                            messageReceived.TrySetResult(new List<Dictionary<string, object>> { result! });
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<AgentSignalRClient>.LogError($"Failed to parse message: {message}\nException: {ex}", false);
                            // Faulting the task makes the wait below end at once instead of
                            // running until the timeout.
                            messageReceived.TrySetException(ex);
                        }
                    }
                }
            });

            try
            {
                // The temporary handler is already in place here, so even an immediate reply is
                // caught. The agent receives the dictionary as a JSON object string in Message.
                var serializedMessage = JsonConvert.SerializeObject(messageRequest);

                HttpHelper.API_KEY = ApiHelper.ADMIN_API_KEY;

                // Caller comes from the request's own Caller entry, not from this client's
                // registered hash. SendDirectCommandAsync and BroadcastCommandAsync set that entry
                // to the target's hash, and a missing or blank entry gives UNKNOWN.
                await HttpHelper.Send(new SendAgentMessageRequest()
                {
                    Caller = GetSafeCaller(messageRequest, "UNKNOWN"), 
                    AgentHash = agentHashToSendTo, 
                    Method = SubscriptionMessageEnum.ReceiveDirectMessage, 
                    Level = 1, 
                    Message = serializedMessage
                });

                // Wait with a timeout
                var completedTask = await Task.WhenAny(
                    messageReceived.Task,
                    Task.Delay(timeoutMilliseconds)
                );

                if (completedTask == messageReceived.Task)
                {
                    // The task has already completed, so .Result does not block. A faulted task
                    // throws an AggregateException wrapping the parse error.
                    return messageReceived.Task.Result;
                }
                else
                {
                    throw new TimeoutException("Timeout waiting for response from agent.");
                }
            }
            finally
            {
                // Clean up the event handler to prevent memory leaks
                resultSubscription.Dispose();
                // Runs on success, timeout and failure alike. The subscription is disposed before
                // the release, so the next command to this agent never sees this call's handler.
                commandGate.Release();
            }
        }

        /// <summary>
        /// Builds a request whose Caller is the target's hash, with DirectCommandType and
        /// IsDevelopment set to "false". It then sends it through SendCommandAsync with the same
        /// timeout and error behaviour.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> SendDirectCommandAsync(string agentHash, string commandType, Dictionary<string, string>? parameters = null, int timeoutMilliseconds = 60000)
        {
            var messageRequest = new Dictionary<string, string>
            {
                ["Caller"] = agentHash,
                ["DirectCommandType"] = commandType,
                ["IsDevelopment"] = "false"
            };

            // Add any additional parameters
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    // The three base keys take precedence over parameters.
                    // {"Caller":"x","Path":"p"} adds only Path.
                    if (!messageRequest.ContainsKey(param.Key))
                    {
                        messageRequest[param.Key] = param.Value;
                    }
                }
            }

            return await SendCommandAsync(agentHash, messageRequest, timeoutMilliseconds);
        }

        /// <summary>
        /// Check if the SignalR connection is currently healthy and registered
        /// </summary>
        /// <returns>True if connection is healthy and registered</returns>
        public async Task<bool> IsConnectionHealthyAsync()
        {
            try
            {
                // Returns false at once unless the connection is Connected, so a Reconnecting
                // connection is reported unhealthy. The RegisterAgent probe that follows has no
                // timeout, so this can wait as long as the invoke does.
                if (_hubConnection.State != HubConnectionState.Connected)
                    return false;

                // Try a lightweight registration check
                await _hubConnection.InvokeAsync("RegisterAgent", _classOwnerRegisteredAgentHash);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get the current connection state
        /// </summary>
        public HubConnectionState ConnectionState => _hubConnection.State;

        /// <summary>
        /// Acts only when the connection is Connected or Connecting; Reconnecting or Disconnected
        /// just logs. Errors and the 30 s timeout are logged and never thrown, so disposal always
        /// continues.
        /// </summary>
        public async Task StopConnectionAsync()
        {
            if (_hubConnection.State == HubConnectionState.Connected || _hubConnection.State == HubConnectionState.Connecting)
            {
                try
                {
                    LoggingHelper<AgentSignalRClient>.LogInformation(
                        $"Stopping SignalR connection for caller {_classOwnerRegisteredAgentHash} (current state: {_hubConnection.State})",
                        false);

                    // Remove event handlers before stopping to prevent memory leaks
                    try
                    {
                        // Remove drops every handler for each method name, including any pending
                        // SendCommandAsync subscription. The permanent handlers are registered
                        // again right after, so a later restart still raises events.
                        _hubConnection.Remove(SubscriptionMessageEnum.ReceiveMessage);
                        _hubConnection.Remove(SubscriptionMessageEnum.ReceiveScaleReading);
                        _hubConnection.Remove(SubscriptionMessageEnum.ReceiveDirectMessage);
                        _hubConnection.Remove(SubscriptionMessageEnum.SystemDirectMessage);
                        _hubConnection.Remove(SubscriptionMessageEnum.BroadcastTableChange);
                        _hubConnection.Remove(SubscriptionMessageEnum.ReceivePortalMessage);
                        _hubConnection.Remove(SubscriptionMessageEnum.SendResultToCaller);
                        RegisterMessageHandlers();
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<AgentSignalRClient>.LogWarning(
                            $"Error removing event handlers for caller {_classOwnerRegisteredAgentHash}: {ex.Message}",
                            false);
                    }

                    // Add timeout to prevent hanging
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    // A stopped connection can be started again by the next EnsureConnectionAsync
                    // call, and the handlers registered again above still apply.
                    await _hubConnection.StopAsync(cts.Token);
                    
                    LoggingHelper<AgentSignalRClient>.LogInformation(
                        $"SignalR connection stopped for caller {_classOwnerRegisteredAgentHash}",
                        false);
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken.IsCancellationRequested)
                {
                    LoggingHelper<AgentSignalRClient>.LogWarning(
                        $"Timeout stopping SignalR connection for caller {_classOwnerRegisteredAgentHash}: {ex.Message}",
                        false);
                }
                catch (Exception ex)
                {
                    LoggingHelper<AgentSignalRClient>.LogWarning(
                        $"Error stopping SignalR connection for caller {_classOwnerRegisteredAgentHash}: {ex.Message}",
                        false);
                }
            }
            else
            {
                LoggingHelper<AgentSignalRClient>.LogInformation(
                    $"SignalR connection already in state {_hubConnection.State} for caller {_classOwnerRegisteredAgentHash}, no stop needed",
                    false);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Calls after a completed disposal return here. The flag is set only at the end, after
            // both awaits.
            if (_disposed) return;

            // The connection is stopped, with handlers removed and re-registered, before the hub
            // connection itself is disposed.
            await StopConnectionAsync();
            await _hubConnection.DisposeAsync();
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Blocks the calling thread until the asynchronous disposal finishes, with the same early
        /// return as DisposeAsync.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            // Synchronous disposal
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends scale reading communication to Agent
        /// </summary>
        /// <param name="agentHash">Target agent hash</param>
        /// <param name="weight">Scale weight reading</param>
        /// <param name="units">Weight units (e.g., "pounds", "kg")</param>
        /// <param name="timestamp">Optional timestamp, defaults to current time</param>
        public async Task SendScaleReadingAsync(string agentHash, decimal weight, string units, DateTime? timestamp = null)
        {
            // A null timestamp becomes the current UTC time. The JSON goes through the string
            // overload with its default level of 1.
            var scaleData = new
            {
                Weight = weight,
                Units = units,
                Timestamp = timestamp ?? DateTime.UtcNow,
                Source = _classOwnerRegisteredAgentHash
            };

            await SendScaleReadingAsync(agentHash, JsonConvert.SerializeObject(scaleData));
        }

        /// <summary>
        /// Broadcasts table change notification with structured data
        /// </summary>
        /// <param name="tableName">Database table name that changed</param>
        /// <param name="operation">Type of operation (INSERT, UPDATE, DELETE)</param>
        /// <param name="recordId">ID of the affected record (optional)</param>
        /// <param name="changes">Object containing the changes (optional)</param>
        public async Task BroadcastTableChangeWithDataAsync(string tableName, string operation, string? recordId = null, object? changes = null)
        {
            var changeData = new
            {
                Operation = operation,
                RecordId = recordId,
                Changes = changes,
                Timestamp = DateTime.UtcNow,
                Source = _classOwnerRegisteredAgentHash
            };

            await BroadcastTableChangeAsync(tableName, JsonConvert.SerializeObject(changeData));
        }

        /// <summary>
        /// Sends portal message with structured data
        /// </summary>
        /// <param name="userHash">Target user hash</param>
        /// <param name="messageType">Type of portal message (Alert, Info, Warning, etc.)</param>
        /// <param name="content">Message content</param>
        /// <param name="priority">Message priority level</param>
        public async Task SendPortalMessageAsync(string userHash, string messageType, string content, int priority = 1)
        {
            var portalMessage = new
            {
                Type = messageType,
                Content = content,
                Priority = priority,
                Timestamp = DateTime.UtcNow,
                Source = _classOwnerRegisteredAgentHash
            };

            await SendPortalMessageAsync(userHash, JsonConvert.SerializeObject(portalMessage), priority);
        }
    }
}
