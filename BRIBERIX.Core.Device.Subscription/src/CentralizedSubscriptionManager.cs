using System.Collections.Concurrent;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.AspNetCore.SignalR.Client;

namespace BRIBERIX.Core.Device.Subscription
{
    /// <summary>
    /// Optional settings of one registered callback: a name for debugging, a filter on the general
    /// messages, and callbacks for the hub methods of the same names (OnJobStart, OnJobCompleted, ...).
    /// </summary>
    public class CallbackOptions
    {
        /// <summary>
        /// Name of the component that registered the callback (shown in debug info).
        /// </summary>
        public string? ComponentName { get; set; }

        /// <summary>
        /// When set, a general message reaches the callback only if this returns true for (agent, message).
        /// </summary>
        public Func<string, string, bool>? MessageFilter { get; set; }

        /// <summary>
        /// Called with (agent, message) when the hub sends OnJobStart for the agent.
        /// </summary>
        public Action<string, string>? OnJobStart { get; set; }

        /// <summary>
        /// Called with (agent, message) when the hub sends OnJobCompleted for the agent.
        /// </summary>
        public Action<string, string>? OnJobCompleted { get; set; }

        /// <summary>
        /// Called with (agent, message) when the hub sends OnSshTunnelStateChanged for the agent.
        /// </summary>
        public Action<string, string>? OnSshTunnelStateChanged { get; set; }

        /// <summary>
        /// Called with (agent, message) when the hub sends OnAgentServiceRestarted for the agent.
        /// </summary>
        public Action<string, string>? OnAgentServiceRestarted { get; set; }

        /// <summary>
        /// Called with (agent, status, message, isDevelopment) when the hub sends OnRestartCommandResponse.
        /// </summary>
        public Action<string, string, string, bool>? OnRestartCommandResponse { get; set; }
    }

    /// <summary>
    /// What is registered under one callback ID.
    /// </summary>
    public class CallbackDebugInfo
    {
        /// <summary>ID returned when the callback was registered.</summary>
        public string CallbackId { get; set; } = string.Empty;
        /// <summary>Agent listened to, or "*ALL_AGENTS*".</summary>
        public string AgentHash { get; set; } = string.Empty;
        /// <summary>Component name from the options.</summary>
        public string ComponentName { get; set; } = string.Empty;
        /// <summary>Whether a message filter is set.</summary>
        public bool HasMessageFilter { get; set; }
        /// <summary>Whether an OnJobStart callback is set.</summary>
        public bool HasJobStartCallback { get; set; }
        /// <summary>Whether an OnJobCompleted callback is set.</summary>
        public bool HasJobCompletedCallback { get; set; }
    }

    /// <summary>
    /// One hub connection shared by every component: callbacks are registered per agent hash, or
    /// for every agent with "*ALL_AGENTS*", and each hub message is handed to the callbacks of its agent.
    /// </summary>
    public class CentralizedSubscriptionManager
    {
        private const string ALL_AGENTS = "*ALL_AGENTS*";
        private readonly ConcurrentDictionary<string, (string AgentHash, Action<string, string> Callback, CallbackOptions Options)> _callbacks = new();
        private readonly SemaphoreSlim _initLock = new(1, 1);
        private HubConnection? _hubConnection;

        /// <summary>
        /// True once the hub connection has been started.
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Number of registered callbacks.
        /// </summary>
        public int CallbackCount => _callbacks.Count;

        /// <summary>
        /// Connects to the hub once (later calls return at once) and listens on the given method and
        /// on the job, tunnel and restart methods.
        /// </summary>
        /// <param name="apiKey">Key for the hub URL; the admin key when null.</param>
        /// <param name="method">Hub method that carries the general (agent, message) messages.</param>
        /// <param name="cancellationToken">Cancels the start.</param>
        public async Task InitializeAsync(string? apiKey, string method, CancellationToken cancellationToken = default)
        {
            await _initLock.WaitAsync(cancellationToken);
            try
            {
                if (IsInitialized) return;

                var hubConnection = new HubConnectionBuilder()
                    .WithUrl($"{ApiHelper.BaseAddress}/agentHub?apiKey={apiKey ?? ApiHelper.ADMIN_API_KEY}")
                    .WithAutomaticReconnect()
                    .Build();

                hubConnection.On<string, string>(method, (agent, message) =>
                    Dispatch(agent, e => e.Options.MessageFilter == null || e.Options.MessageFilter(agent, message) ? () => e.Callback(agent, message) : null));
                hubConnection.On<string, string>("OnJobStart", (agent, message) =>
                    Dispatch(agent, e => e.Options.OnJobStart == null ? null : () => e.Options.OnJobStart(agent, message)));
                hubConnection.On<string, string>("OnJobCompleted", (agent, message) =>
                    Dispatch(agent, e => e.Options.OnJobCompleted == null ? null : () => e.Options.OnJobCompleted(agent, message)));
                hubConnection.On<string, string>("OnSshTunnelStateChanged", (agent, message) =>
                    Dispatch(agent, e => e.Options.OnSshTunnelStateChanged == null ? null : () => e.Options.OnSshTunnelStateChanged(agent, message)));
                hubConnection.On<string, string>("OnAgentServiceRestarted", (agent, message) =>
                    Dispatch(agent, e => e.Options.OnAgentServiceRestarted == null ? null : () => e.Options.OnAgentServiceRestarted(agent, message)));
                hubConnection.On<string, string, string, bool>("OnRestartCommandResponse", (agent, status, message, isDevelopment) =>
                    Dispatch(agent, e => e.Options.OnRestartCommandResponse == null ? null : () => e.Options.OnRestartCommandResponse(agent, status, message, isDevelopment)));

                // After a reconnect every agent listened to is registered again, as Subscribe does.
                hubConnection.Reconnected += async _ =>
                {
                    foreach (var agentHash in _callbacks.Values.Select(e => e.AgentHash).Distinct())
                        await RegisterAgentAsync(agentHash);
                };

                await hubConnection.StartAsync(cancellationToken);
                _hubConnection = hubConnection;
                IsInitialized = true;
                LoggingHelper<CentralizedSubscriptionManager>.LogInformation($"Centralized subscription connected to {ApiHelper.BaseAddress}/agentHub, listening on {method}");

                foreach (var agentHash in _callbacks.Values.Select(e => e.AgentHash).Distinct())
                    await RegisterAgentAsync(agentHash);
            }
            finally
            {
                _initLock.Release();
            }
        }

        /// <summary>
        /// Registers a callback for one agent (or "*ALL_AGENTS*") and registers the agent with the hub
        /// (at once when connected, else when the connection starts).
        /// </summary>
        /// <returns>The callback ID for <see cref="UnregisterCallback"/>.</returns>
        public string RegisterCallback(string agentHash, Action<string, string> callback, CallbackOptions? options = null)
        {
            var callbackId = Guid.NewGuid().ToString();
            _callbacks[callbackId] = (agentHash, callback, options ?? new CallbackOptions());
            _ = RegisterAgentAsync(agentHash);
            return callbackId;
        }

        /// <summary>
        /// Removes a callback; false when the ID is not registered.
        /// </summary>
        public bool UnregisterCallback(string callbackId)
        {
            return callbackId != null && _callbacks.TryRemove(callbackId, out _);
        }

        /// <summary>
        /// What each registered callback listens for.
        /// </summary>
        public CallbackDebugInfo[] GetDebugInfo()
        {
            return _callbacks.Select(kv => new CallbackDebugInfo
            {
                CallbackId = kv.Key,
                AgentHash = kv.Value.AgentHash,
                ComponentName = kv.Value.Options.ComponentName ?? string.Empty,
                HasMessageFilter = kv.Value.Options.MessageFilter != null,
                HasJobStartCallback = kv.Value.Options.OnJobStart != null,
                HasJobCompletedCallback = kv.Value.Options.OnJobCompleted != null
            }).ToArray();
        }

        /// <summary>
        /// Drops every callback and closes the hub connection.
        /// </summary>
        public async Task DisposeAsync()
        {
            _callbacks.Clear();
            IsInitialized = false;
            if (_hubConnection != null)
            {
                await _hubConnection.DisposeAsync();
                _hubConnection = null;
            }
        }

        /// <summary>
        /// Runs, on the thread pool, the action that select gives for each callback of the agent
        /// (or of all agents); a callback's exception is logged.
        /// </summary>
        private void Dispatch(string agent, Func<(string AgentHash, Action<string, string> Callback, CallbackOptions Options), Action?> select)
        {
            foreach (var entry in _callbacks.Values)
            {
                if (entry.AgentHash != ALL_AGENTS && !entry.AgentHash.Equals(agent, StringComparison.OrdinalIgnoreCase)) continue;
                var action = select(entry);
                if (action == null) continue;
                _ = Task.Run(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<CentralizedSubscriptionManager>.LogError($"Error in callback of {entry.Options.ComponentName} for agent {agent}: {ex.Message}");
                    }
                });
            }
        }

        private async Task RegisterAgentAsync(string agentHash)
        {
            if (agentHash == ALL_AGENTS || _hubConnection?.State != HubConnectionState.Connected) return;
            try
            {
                await _hubConnection.InvokeAsync("RegisterAgent", agentHash);
            }
            catch (Exception ex)
            {
                LoggingHelper<CentralizedSubscriptionManager>.LogWarning($"Could not register agent {agentHash} with the hub: {ex.Message}");
            }
        }
    }
}
