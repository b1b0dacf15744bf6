/*
 * Demonstrates the CentralizedSubscription static facade, with each method run as a standalone
 * scenario that writes its results through LoggingHelper. Subscription scenarios register one
 * callback with its CallbackOptions, keep it for ten seconds with Task.Delay, then unsubscribe in
 * a finally block using the ID that SubscribeAsync returned. Explicit startup initialization is
 * optional, because SubscribeAsync initializes the shared manager itself when IsInitialized is
 * false. ShowDebugInfoExample only reads state, and ShutdownExample disposes the shared manager,
 * so it belongs after every other scenario.
 */
using System;
using System.Threading.Tasks;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Device.Subscription
{
    /// <summary>
    /// Example showing how to use the new CentralizedSubscription static class
    /// </summary>
    public class CentralizedSubscriptionExample
    {
        /// <summary>
        /// Example showing initialization at application startup
        /// </summary>
        public static async Task InitializeAtStartupExample()
        {
            // Passes the defaults, a null apiKey and the "ReceiveMessage" method, which are the
            // same values SubscribeAsync uses when it initializes on demand. Calling it here moves
            // initialization, and any exception it throws, to startup instead of the first
            // subscribe.
            try
            {
                // Initialize once in Program.cs or app startup
                await CentralizedSubscription.InitializeAsync();
                LoggingHelper<CentralizedSubscriptionExample>.LogInformation("Centralized subscription system initialized");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and the exception is swallowed, so startup
                // goes on. A later SubscribeAsync still checks IsInitialized and calls
                // InitializeAsync again if the flag is unset.
                LoggingHelper<CentralizedSubscriptionExample>.LogError($"Failed to initialize centralized subscription: {ex.Message}");
            }
        }

        /// <summary>
        /// Example showing component-based subscription management
        /// </summary>
        public static async Task ComponentSubscriptionExample(string agentHash)
        {
            // Register callback for a specific agent/device
            string callbackId = null;
            // callbackId stays null until SubscribeAsync returns, so the finally block
            // unsubscribes only a registration that actually happened. If SubscribeAsync throws,
            // nothing is removed.
            try
            {
                // The MessageFilter returns true only when the reported agent equals agentHash
                // ignoring case, so an agent "Dev01" passes for the hash "dev01". ComponentName
                // embeds the hash so that this entry can be told apart in GetDebugInfo output.
                callbackId = await CentralizedSubscription.SubscribeAsync(
                    agentHash,
                    callback: (agent, message) =>
                    {
                        // Handle the message (regular messages only)
                        LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Device {agent}: {message}");
                    },
                    options: new CallbackOptions
                    {
                        ComponentName = $"ExampleComponent-{agentHash}",
                        MessageFilter = (agent, message) => agent.Equals(agentHash, StringComparison.OrdinalIgnoreCase)
                        // No SSH tunnel callbacks for this basic example
                    }
                );

                LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Registered callback {callbackId} for agent {agentHash}");

                // Keep subscription active for some time
                await Task.Delay(10000);
            }
            finally
            {
                // Clean up when component is shut down
                if (callbackId != null)
                {
                    // Runs in finally, so the registration is removed even when code in the try
                    // block throws. Without it the callback would stay registered on the shared
                    // manager after this method returns.
                    CentralizedSubscription.Unsubscribe(callbackId);
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Unregistered callback {callbackId}");
                }
            }
        }

        /// <summary>
        /// Example showing job event subscription
        /// </summary>
        public static async Task JobEventSubscriptionExample(string agentHash)
        {
            string callbackId = null;
            try
            {
                // Supplies both a general callback, which matches job text itself, and the
                // dedicated OnJobStart and OnJobCompleted handlers. The choice of handler a given
                // message reaches is made inside the manager, not here.
                callbackId = await CentralizedSubscription.SubscribeAsync(
                    agentHash,
                    callback: (agent, message) =>
                    {
                        // General message handler - gets most regular messages
                        var lowerMessage = message.ToLowerInvariant();
                        // Lowercasing makes the match case-insensitive, so "Starting Job 42"
                        // becomes "starting job 42" and hits the second test. A message matching
                        // neither pair of phrases is silently ignored.
                        if (lowerMessage.Contains("job started") || lowerMessage.Contains("starting job"))
                        {
                            LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Job started on {agent}");
                        }
                        else if (lowerMessage.Contains("job completed") || lowerMessage.Contains("job finished"))
                        {
                            LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Job completed on {agent}");
                        }
                    },
                    options: new CallbackOptions
                    {
                        ComponentName = $"JobMonitor-{agentHash}",
                        OnJobStart = (agent, message) =>
                        {
                            LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Job start event: {agent} - {message}");
                        },
                        OnJobCompleted = (agent, message) =>
                        {
                            LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Job completed event: {agent} - {message}");
                        }
                    }
                );

                LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Registered job monitoring callback {callbackId} for agent {agentHash}");

                // Keep subscription active
                await Task.Delay(10000);
            }
            finally
            {
                if (callbackId != null)
                {
                    CentralizedSubscription.Unsubscribe(callbackId);
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Unregistered job monitoring callback {callbackId}");
                }
            }
        }

        /// <summary>
        /// Example showing global subscription (all agents)
        /// </summary>
        public static async Task GlobalSubscriptionExample()
        {
            string callbackId = null;
            try
            {
                // "*ALL_AGENTS*" must be spelled exactly as given in the SubscribeAsync
                // documentation to mean every agent. The filter keeps only messages containing
                // "error" in any case, so "Disk ERROR on sda" passes and "disk warning" does not.
                callbackId = await CentralizedSubscription.SubscribeAsync(
                    "*ALL_AGENTS*", // Special hash for all agents
                    callback: (agent, message) =>
                    {
                        LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Global listener - {agent}: {message}");
                    },
                    options: new CallbackOptions
                    {
                        ComponentName = "GlobalMonitor",
                        MessageFilter = (agent, message) => message.ToLowerInvariant().Contains("error") // Only errors
                    }
                );

                LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Registered global callback {callbackId}");

                // Keep subscription active
                await Task.Delay(10000);
            }
            finally
            {
                // The same null check as the other scenarios, because a failed SubscribeAsync
                // leaves callbackId null.
                if (callbackId != null)
                {
                    CentralizedSubscription.Unsubscribe(callbackId);
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Unregistered global callback {callbackId}");
                }
            }
        }

        /// <summary>
        /// Example showing how to get debug information
        /// </summary>
        public static void ShowDebugInfoExample()
        {
            // Reads the callback details and the count through two separate calls on the shared
            // instance, and neither call initializes it.
            var debugInfo = CentralizedSubscription.GetDebugInfo();
            var callbackCount = CentralizedSubscription.GetCallbackCount();
            
            LoggingHelper<CentralizedSubscriptionExample>.LogInformation("Centralized Subscription Debug Info:");
            LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Initialized: {CentralizedSubscription.IsInitialized}");
            LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Total Callbacks: {callbackCount}");
            
            // An empty array, for example before any SubscribeAsync or after every callback has
            // been unsubscribed, takes the else branch.
            if (debugInfo.Length > 0)
            {
                LoggingHelper<CentralizedSubscriptionExample>.LogInformation("Registered Callbacks:");
                for (var i = 0; i < debugInfo.Length; i++)
                {
                    var info = debugInfo[i];
                    // Numbering is one-based for display, so the entry at index 0 is logged as "1.
                    // GlobalMonitor" when that is its ComponentName.
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"{i + 1}. {info.ComponentName}");
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"   Agent: {info.AgentHash}");
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"   ID: {info.CallbackId}");
                    // HasMessageFilter and the job flags report which optional CallbackOptions
                    // members were set at registration.
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"   Has Filter: {info.HasMessageFilter}");
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"   Job Events: Start={info.HasJobStartCallback}, Complete={info.HasJobCompletedCallback}");
                }
            }
            else
            {
                LoggingHelper<CentralizedSubscriptionExample>.LogInformation("No callbacks registered.");
            }
            
            // Show subscription method efficiency
            if (callbackCount > 0)
            {
                // Logged only when at least one callback is registered; with zero callbacks the
                // block is skipped.
                LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Efficiency: Using 1 SignalR connection for {callbackCount} component callbacks");
                LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"(Previously would have used {callbackCount} separate connections)");
            }
        }

        /// <summary>
        /// Example showing SSH tunnel state monitoring
        /// </summary>
        public static async Task SshTunnelMonitoringExample(string agentHash)
        {
            string callbackId = null;
            try
            {
                // The general callback is an empty lambda because SubscribeAsync takes a callback
                // argument. The monitoring work happens in OnSshTunnelStateChanged.
                callbackId = await CentralizedSubscription.SubscribeAsync(
                    agentHash,
                    callback: (agent, message) =>
                    {
                        // Optional general message handler
                    },
                    options: new CallbackOptions
                    {
                        ComponentName = $"SshTunnelMonitor-{agentHash}",
                        OnSshTunnelStateChanged = (agent, message) =>
                        {
                            // The try/catch makes sure an exception raised inside the handler is
                            // logged rather than leaving the handler.
                            try
                            {
                                LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"SSH tunnel state changed for {agent}: {message}");
                            }
                            catch (Exception ex)
                            {
                                LoggingHelper<CentralizedSubscriptionExample>.LogError($"Error parsing SSH tunnel state: {ex.Message}");
                            }
                        }
                    }
                );

                LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Registered SSH tunnel monitoring callback {callbackId} for agent {agentHash}");

                // Keep subscription active
                await Task.Delay(10000);
            }
            finally
            {
                if (callbackId != null)
                {
                    CentralizedSubscription.Unsubscribe(callbackId);
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Unregistered SSH tunnel monitoring callback {callbackId}");
                }
            }
        }

        /// <summary>
        /// Example showing service restart subscription
        /// </summary>
        public static async Task ServiceRestartSubscriptionExample(string agentHash)
        {
            string callbackId = null;
            try
            {
                // Sets OnRestartCommandResponse, which receives four arguments instead of two: the
                // agent, a status string, a message and an isDevelopment flag.
                callbackId = await CentralizedSubscription.SubscribeAsync(
                    agentHash,
                    callback: (agent, message) =>
                    {
                        LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"General message from {agent}: {message}");
                    },
                    options: new CallbackOptions
                    {
                        ComponentName = $"ServiceRestartMonitor-{agentHash}",
                        OnAgentServiceRestarted = (agent, message) =>
                        {
                            LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Service restarted successfully on {agent}: {message}");
                        },
                        OnRestartCommandResponse = (agent, status, message, isDevelopment) =>
                        {
                            // The flag only selects a label for the log, so true gives "TEST/DEV"
                            // and false gives "PRODUCTION".
                            var environment = isDevelopment ? "TEST/DEV" : "PRODUCTION";
                            // The comparison is an exact, case-sensitive string match. "success"
                            // logs at information level, while "Success", "failed" or null all
                            // fall to the warning branch.
                            if (status == "success")
                            {
                                LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Restart command sent successfully to {agent} ({environment}): {message}");
                            }
                            else
                            {
                                LoggingHelper<CentralizedSubscriptionExample>.LogWarning($"Restart command failed for {agent} ({environment}): {message}");
                            }
                        }
                    }
                );

                LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Registered service restart monitoring callback {callbackId} for agent {agentHash}");

                // Keep subscription active
                await Task.Delay(10000);
            }
            finally
            {
                if (callbackId != null)
                {
                    CentralizedSubscription.Unsubscribe(callbackId);
                    LoggingHelper<CentralizedSubscriptionExample>.LogInformation($"Unregistered service restart monitoring callback {callbackId}");
                }
            }
        }

        /// <summary>
        /// Example showing proper shutdown
        /// </summary>
        public static async Task ShutdownExample()
        {
            // DisposeAsync does nothing if the lazy manager was never created. Otherwise it
            // disposes the manager but leaves the Lazy holding it, so any later
            // CentralizedSubscription call reaches that disposed instance rather than a new one.
            try
            {
                // Gracefully shutdown the centralized subscription
                await CentralizedSubscription.DisposeAsync();
                LoggingHelper<CentralizedSubscriptionExample>.LogInformation("Centralized subscription system disposed");
            }
            catch (Exception ex)
            {
                // Disposal errors are logged by message and swallowed, so a caller of
                // ShutdownExample never sees them.
                LoggingHelper<CentralizedSubscriptionExample>.LogError($"Error during shutdown: {ex.Message}");
            }
        }
    }
}
