/*
 * Connects to a SignalR hub for one agent, identified by its hash, and raises MessageReceived for
 * hub messages addressed to that agent. The constructor does all setup synchronously: it loads the
 * agent's configuration and optional extended info over HTTP, then wires the message filter and
 * the Closed, Reconnecting and Reconnected handlers. StartAsync must be called afterwards to open
 * the connection and register the agent with the hub. StopAsync and Dispose set a shared stop flag
 * that the Closed handler checks before each reconnect attempt, and Start and Stop block on their
 * async counterparts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Models;

namespace BRIBERIX.Core.Device.Subscription;

/// <summary>
/// Holds hub method names as strings, each equal to its own field name through nameof; Subscribe
/// passes one of them to the hub connection as the method to listen on.
/// </summary>
public static class SubscriptionMessageEnum
{
    public static string ReceiveMessage = nameof(ReceiveMessage);
    public static string ReceiveScaleReading = nameof(ReceiveScaleReading);
    public static string ReceiveDirectMessage = nameof(ReceiveDirectMessage);
    public static string SendResultToCaller = nameof(SendResultToCaller);
    public static string BroadcastTableChange = nameof(BroadcastTableChange);
    public static string ReceivePortalMessage = nameof(ReceivePortalMessage);
    public static string SystemDirectMessage = nameof(SystemDirectMessage);
}

public class Subscribe : IDisposable
{
    /// <summary>
    /// The method listened on by the two constructors that take no method argument.
    /// </summary>
    private static string DEFAULT_METHOD = SubscriptionMessageEnum.ReceiveMessage;
    private HubConnection _hubConnection = null!; // Initialized in SubscriptToDevice
    
    private AgentConfigurationModel _agentConfiguration = null!; // Initialized in SubscriptToDevice
    /// <summary>
    /// Stays null when the extended-info request fails, so the properties that read it fall back to
    /// null or a default.
    /// </summary>
    private AgentInfoExt? _agentInfo = null;
    private string _targetAgentHash = null!; // Initialized in SubscriptToDevice
    /// <summary>
    /// Set by StopAsync and Dispose and cleared by StartAsync; it is volatile because the Closed
    /// handler reads it from a SignalR callback rather than the caller's thread.
    /// </summary>
    private volatile bool _stopRequested;
    
    // Public properties for easy access to device info
    public string DeviceName => _agentConfiguration.Name ?? "Unknown Device";
    public string? FriendlyName => _agentInfo?.AgentFriendlyName;
    public string? MacAddress => _agentInfo?.AgentMacAddress;
    /// <summary>
    /// When extended info is missing, this yields a one-element array holding the enum's default
    /// value, not an empty array.
    /// </summary>
    public AgentTypesEnum.AgentTypes[] AgentTypes => _agentInfo?.GetTypeArray() ?? new AgentTypesEnum.AgentTypes[1];
    public string IpAddress => _agentConfiguration.IpAddress;
    
    public Subscribe(string apiKey, string agentHash, string method)
    {
        SubscriptToDevice(apiKey, agentHash, method);
    }
    
    public Subscribe(string apiKey, string agentHash)
    {
        SubscriptToDevice(apiKey, agentHash, DEFAULT_METHOD);
    }
    
    public Subscribe(string agentHash)
    {
        SubscriptToDevice(ApiHelper.ADMIN_API_KEY, agentHash, DEFAULT_METHOD);        
    }

    /// <summary>
    /// Runs inside the constructor, so construction blocks on two HTTP calls and throws if the
    /// configuration request fails; only the extended-info request is allowed to fail.
    /// </summary>
    private void SubscriptToDevice(string apiKey, string agentHash, string method)
    {
        _targetAgentHash = agentHash;
        
        _hubConnection = new HubConnectionBuilder()
            .WithUrl(ApiHelper.BaseAddress + "/agentHub?apiKey=" + ApiHelper.ADMIN_API_KEY)
            .Build();
            
        // This is a static field shared by every instance and is set before the HttpHelper calls
        // below, so the most recently constructed Subscribe decides which key it holds.
        HttpHelper.API_KEY = apiKey;
        
        // Get agent configuration
        _agentConfiguration = HttpHelper.GetAgent(agentHash).Result;
        
        // Fetch additional agent information with improved error handling
        try
        {
            // A failure here is logged and tolerated; DeviceName and IpAddress depend only on the
            // configuration loaded above.
            _agentInfo = HttpHelper.GetAgentInfoExt(agentHash).Result;
        }
        catch (Exception ex)
        {
            BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogWarning($"Warning: Could not fetch agent info via API for {agentHash}: {ex.Message}");
            _agentInfo = null;
        }

        // Every message on the chosen method reaches this callback, but only those whose first
        // argument matches the target hash, ignoring case, are raised; messages for other agents
        // are dropped.
        _hubConnection.On<string, string>(method,
            (agent, message) =>
            {
                if (agent.Equals(agentHash, StringComparison.OrdinalIgnoreCase))
                {
                    OnMessageReceived(agent, message);
                }
            });

        // Add connection state monitoring with improved error handling
        _hubConnection.Closed += async (error) =>
        {
            BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogWarning($"SignalR connection closed for agent {agentHash}. Error: {error?.Message ?? "No error"}");
            
            // Auto-reconnect with exponential backoff
            int retryCount = 0;
            const int maxRetries = 3;
            
            // Waits 2, 4 and then 8 seconds before attempts one to three, about 14 seconds in all.
            // When the stop flag is set or the connection is no longer Disconnected, the attempt
            // is skipped but the count still advances, so the loop ends after three waits at most.
            while (retryCount < maxRetries)
            {
                try
                {
                    retryCount++;
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, retryCount)));
                    
                    if (!_stopRequested && _hubConnection.State == HubConnectionState.Disconnected)
                    {
                        BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"Attempting auto-reconnect {retryCount}/{maxRetries} for agent {agentHash}");
                        // A successful restart is followed by RegisterAgent, mirroring StartAsync,
                        // so the agent is registered again on the new connection.
                        await _hubConnection.StartAsync();
                        
                        // Re-register after reconnection
                        await _hubConnection.InvokeAsync("RegisterAgent", agentHash);
                        BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"Auto-reconnect successful for agent {agentHash}");
                        break;
                    }
                }
                catch (Exception reconnectEx)
                {
                    BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogWarning($"Auto-reconnect attempt {retryCount}/{maxRetries} failed for agent {agentHash}: {reconnectEx.Message}");
                    
                    // Only the final failure is logged as exhausted; after it the loop exits and
                    // the handler returns.
                    if (retryCount >= maxRetries)
                    {
                        BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogWarning($"Auto-reconnect failed after {maxRetries} attempts for agent {agentHash}");
                    }
                }
            }
        };

        // Only logs the error, then returns a completed task so the client is not held up.
        _hubConnection.Reconnecting += (error) =>
        {
            BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"SignalR reconnecting for agent {agentHash}. Error: {error?.Message ?? "No error"}");
            return Task.CompletedTask;
        };

        _hubConnection.Reconnected += async (newId) =>
        {
            BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"SignalR reconnected for agent {agentHash}. Connection ID: {newId}");
            
            // Re-register after reconnection with retry
            int retryCount = 0;
            const int maxRetries = 3;
            bool registered = false;
            
            // Tries registration up to three times, each bounded by a 5 second timeout, waiting 1
            // second after the first failure and 2 after the second. A third failure is only
            // logged, and the connection stays open without registration.
            while (retryCount < maxRetries)
            {
                try
                {
                    retryCount++;
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await _hubConnection.InvokeAsync("RegisterAgent", agentHash, cts.Token);
                    BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"Successfully re-registered agent {agentHash} after reconnection");
                    registered = true;
                    break;
                }
                catch (Exception ex)
                {
                    BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogWarning($"Re-registration attempt {retryCount}/{maxRetries} failed for agent {agentHash}: {ex.Message}");
                    
                    if (retryCount < maxRetries)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(retryCount));
                    }
                }
            }
            
            if (!registered)
            {
                BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogWarning($"Failed to re-register agent {agentHash} after {maxRetries} attempts");
            }
        };
    }


    /// <summary>
    /// Blocks the calling thread until StartAsync finishes, including its retry waits, and rethrows
    /// its final failure.
    /// </summary>
    public void Start()
    {
        StartAsync().GetAwaiter().GetResult();
    }

    public async Task StartAsync()
    {
        // Cleared first so that a Closed event after this start may attempt reconnection again.
        _stopRequested = false;
        const int maxRetries = 3;
        int retryCount = 0;

        // Makes up to three attempts, each allowing 30 seconds to connect and 10 to register. A
        // failed attempt stops any half-open connection, ignoring errors in that cleanup, then
        // waits 2 seconds after the first failure and 4 after the second; the third failure is
        // rethrown.
        while (retryCount < maxRetries)
        {
            try
            {
                retryCount++;
                BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"Starting SignalR connection for agent {_targetAgentHash} (attempt {retryCount}/{maxRetries})...", true);
                
                // Add timeout to prevent hanging connections
                using var startCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await _hubConnection.StartAsync(startCts.Token);
                
                // Register this agent for on-demand type queries with timeout
                using var regCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _hubConnection.InvokeAsync("RegisterAgent", _targetAgentHash, regCts.Token);
                BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"Successfully registered agent {_targetAgentHash} with SignalR hub", true);
                
                BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"SignalR connection started successfully for agent {_targetAgentHash}");
                break; // Success, exit retry loop
            }
            catch (Exception ex)
            {
                BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogWarning($"Connection attempt {retryCount}/{maxRetries} failed for agent {_targetAgentHash}: {ex.Message}");
                
                if (retryCount >= maxRetries)
                {
                    BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogError($"Failed to establish SignalR connection after {maxRetries} attempts for agent {_targetAgentHash}");
                    throw; // Re-throw on final failure
                }
                
                // Wait before retry with exponential backoff - but ensure clean state first
                try
                {
                    // Force cleanup of any partial connection state
                    if (_hubConnection.State != HubConnectionState.Disconnected)
                    {
                        // Reached, for example, when the connection opened but RegisterAgent timed
                        // out, so the next attempt starts from a Disconnected connection.
                        await _hubConnection.StopAsync();
                    }
                }
                catch { } // Ignore cleanup errors
                
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, retryCount)));
            }
        }
    }

    public void Stop()
    {
        StopAsync().GetAwaiter().GetResult();
    }

    public async Task StopAsync()
    {
        try
        {
            BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"Stopping SignalR connection for agent {_targetAgentHash}...");
            
            // Add timeout to prevent hanging on connection stop
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Set before stopping so the Closed event raised by this stop skips its reconnect
            // attempts.
            _stopRequested = true;
            await _hubConnection.StopAsync(cts.Token);
            
            BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogInformation($"SignalR connection stopped successfully for agent {_targetAgentHash}");
        }
        catch (Exception ex)
        {
            BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogError($"Error stopping SignalR hub connection for agent {_targetAgentHash}: {ex.Message}");
            throw; // Re-throw so calling code knows stop failed
        }
    }

    /// <summary>
    /// Carries the agent hash as the hub sent it and the raw message string, only for the target
    /// agent.
    /// </summary>
    public event Action<string, string> MessageReceived;
    
    /// <summary>
    /// Each message goes to its own thread-pool task, so subscribers run concurrently and may see
    /// messages out of arrival order; handler exceptions are logged, not rethrown.
    /// </summary>
    protected virtual void OnMessageReceived(string agent, string message)
    {
        // Fire-and-forget to avoid blocking SignalR message handling thread
        _ = Task.Run(() =>
        {
            try
            {
                MessageReceived?.Invoke(agent, message);
            }
            catch (Exception ex)
            {
                BRIBERIX.Core.Helper.Logging.LoggingHelper<Subscribe>.LogError($"Error in MessageReceived handler for agent {agent}: {ex.Message}");
            }
        });
    }

    public void Dispose()
    {
        // Blocks until disposal completes; the Closed handler's reconnect loop makes no further
        // start attempts after this.
        _stopRequested = true;
        _hubConnection.DisposeAsync().GetAwaiter().GetResult();
    }
}
