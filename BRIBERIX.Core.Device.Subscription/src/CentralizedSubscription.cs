using System;
using System.Threading;
using System.Threading.Tasks;
using BRIBERIX.Core.Device.Subscription;

namespace BRIBERIX.Core.Device.Subscription
{
    /// <summary>
    /// Static class providing easy access to centralized agent subscription functionality.
    /// This eliminates the need to pass around subscription objects and provides a simple singleton interface.
    /// Now supports the enhanced callback structure with job event callbacks and a single SignalR connection.
    /// </summary>
    public static class CentralizedSubscription
    {
        /// <summary>
        /// Get the singleton instance (lazy-loaded on first access)
        /// </summary>
        public static CentralizedSubscriptionManager Instance => _instance.Value;

        /// <summary>
        /// Convenience method to register a message callback
        /// Automatically initializes the centralized subscription manager if needed
        /// </summary>
        /// <param name="agentHash">The agent hash (use "*ALL_AGENTS*" for global listening)</param>
        /// <param name="callback">Callback to execute for messages</param>
        /// <param name="options">Optional configuration (message filtering, job event callbacks, SSH tunnel callbacks)</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Callback ID for unregistration</returns>
        public static async Task<string> SubscribeAsync(
            string agentHash,
            Action<string, string> callback,
            CallbackOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // Auto-initialize if not already done
            if (!Instance.IsInitialized)
            {
                // The check and the call are not atomic, so two first callers can both reach
                // InitializeAsync; the manager must tolerate a repeated or concurrent call. A null
                // key and the "ReceiveMessage" method are used, so callers needing a key must call
                // InitializeAsync themselves before the first subscribe.
                await Instance.InitializeAsync(null, "ReceiveMessage", cancellationToken);
            }

            // Registration happens only after initialization has completed, so a failed
            // initialization throws here and no callback ID is returned.
            return Instance.RegisterCallback(agentHash, callback, options);
        }

        /// <summary>
        /// Convenience method to unregister a callback
        /// </summary>
        /// <param name="callbackId">Callback ID returned from SubscribeAsync</param>
        /// <returns>True if unregistered successfully</returns>
        public static bool Unsubscribe(string callbackId)
        {
            // Does not start the manager's connection; the first access only creates the lazy
            // instance.
            return Instance.UnregisterCallback(callbackId);
        }

        /// <summary>
        /// Explicitly initialize the centralized subscription system
        /// </summary>
        /// <param name="apiKey">Optional API key for authentication</param>
        /// <param name="method">SignalR method name</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public static async Task InitializeAsync(string? apiKey = null, string method = "ReceiveMessage", CancellationToken cancellationToken = default)
        {
            // Goes straight to the manager even when already initialized, so repeat handling rests
            // on the manager, not on this wrapper.
            await Instance.InitializeAsync(apiKey, method, cancellationToken);
        }

        /// <summary>
        /// Get debug information about registered callbacks (including job event callbacks)
        /// </summary>
        /// <returns>Array of callback debug information</returns>
        public static CallbackDebugInfo[] GetDebugInfo()
        {
            // Reading this before any subscribe creates the manager instance without connecting
            // it.
            return Instance.GetDebugInfo();
        }

        /// <summary>
        /// Get the number of registered callbacks
        /// </summary>
        public static int GetCallbackCount()
        {
            // Like GetDebugInfo, this creates the instance on first access but never initializes
            // it.
            return Instance.CallbackCount;
        }

        /// <summary>
        /// Check if the centralized subscription system is initialized
        /// </summary>
        public static bool IsInitialized => Instance.IsInitialized;

        /// <summary>
        /// Shutdown the centralized subscription manager and clean up all resources
        /// </summary>
        public static async Task DisposeAsync()
        {
            // Skips disposal when nothing ever touched Instance, so shutdown never creates a
            // manager just to dispose it.
            if (_instance.IsValueCreated)
            {
                // The same disposed instance stays in the lazy holder, so later calls through
                // Instance reach a disposed manager; IsInitialized is what callers would consult
                // afterwards.
                await Instance.DisposeAsync();
                // Note: We don't reset the lazy instance to avoid issues if code tries to access it after disposal
            }
        }

        // Lazy singleton initialization
        private static readonly Lazy<CentralizedSubscriptionManager> _instance = 
            new Lazy<CentralizedSubscriptionManager>(() => new CentralizedSubscriptionManager());
    }
}
