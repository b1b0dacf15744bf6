using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.Extensions;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    /// <summary>
    /// Job for subscribing to method messages via SignalR using the enhanced sharding architecture
    /// Inherits from BaseJobSharding to provide standardized sharding capabilities
    /// </summary>
    public class SubscribeToMethodJob :   BaseJobSharding
    {
        /// <summary>
        /// Held so Dispose can detach the handler and release the connection; made once, by the
        /// first traditional run that starts it.
        /// </summary>
        private Subscribe? _subscription;

        /// <summary>
        /// Sends the job's log lines to the console instead of the log file ("useConsole" parameter)
        /// </summary>
        private bool UseConsole => bool.TryParse(GetParameter("useConsole"), out var useConsole) && useConsole;

        /// <summary>
        /// Initializes a new instance of the SubscribeToMethodJob class
        /// </summary>
        /// <param name="agentHash">The agent hash identifying the tenant</param>
        /// <param name="configuration">The configuration root</param>
        /// <param name="cacheService">The cache service</param>
        public SubscribeToMethodJob(string agentHash, IConfigurationRoot configuration, ICacheService cacheService)
            : base(agentHash, configuration, cacheService)
        {
            // Set after the base constructor runs, so the base sees its own default name during
            // construction.
            Name = "SubscribeToMethodJob";
        }

        /// <summary>
        /// Register default fragments for this services job
        /// </summary>
        protected override void RegisterDefaultFragments()
        {
            // Order matters: the monitoring fragment reads "subscription_result" that this
            // fragment writes into the shared context.
            AddFragment(new SignalRSubscriptionFragment());
            AddFragment(new MessageMonitoringFragment());

            LoggingHelper<SubscribeToMethodJob>.LogInformation(
                $"Registered {Fragments.Count} fragments for SubscribeToMethodJob", UseConsole);
        }

        /// <summary>
        /// Creates a fragment context with subscription-specific configuration
        /// </summary>
        /// <returns>A configured fragment context</returns>
        protected override FragmentContext CreateFragmentContext()
        {
            var context = base.CreateFragmentContext();

            // Add subscription-specific context data
            context.SetSharedData<string>("original_agent_hash", AgentHash);
            // Captured when the context is built, not when the fragments actually run.
            context.SetSharedData<DateTime>("job_start_time", DateTime.UtcNow);

            // Add method-specific data if available
            if (Parameters != null)
            {
                // Missing keys become empty strings here; the subscription fragment then rejects
                // an empty method or target.
                context.SetSharedData<string>("method", Parameters.GetValueOrDefault("method", ""));
                // Defaults to this job's own agent when no target is given.
                context.SetSharedData<string>("targetAgentHash", Parameters.GetValueOrDefault("targetAgentHash", AgentHash));
                context.SetSharedData<string>("apiKey", Parameters.GetValueOrDefault("apiKey", ""));
            }

            return context;
        }

        /// <summary>
        /// The tick method that gets called periodically (enhanced with sharding support)
        /// </summary>
        public override async Task Tick()
        {
            LoggingHelper<SubscribeToMethodJob>.LogInformation("SubscribeToMethodJob starting execution", true);

            // Prevent overlapping executions
            if (IsRunning)
                return;

            // Everything after this point is paired with EndTick in the finally block, so the
            // throttle is released even when execution throws.
            StartTick(throttle: true);

            try
            {
                // Initialize sharding architecture
                InitializeSharding();

                // Check if we should use sharded execution
                if (ShouldEnableSharding())
                {
                    // A false result, not an exception, triggers the fallback, so one tick can set
                    // up a subscription twice.
                    bool success = await ExecuteWithShardingAsync();
                    if (!success)
                    {
                        // The fallback runs against the same parameters, so a bad parameter fails
                        // in both paths.
                        LoggingHelper<SubscribeToMethodJob>.LogWarning("Sharded execution failed, falling back to traditional execution", UseConsole);
                        await ExecuteTraditionalJobAsync();
                    }
                }
                else
                {
                    await ExecuteTraditionalJobAsync();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace is dropped, and the tick ends
                // normally for the scheduler.
                LoggingHelper<SubscribeToMethodJob>.LogError("Error in SubscribeToMethodJob: " + ex.Message, UseConsole);
            }
            finally
            {
                EndTick(throttle: true);
            }
        }

        /// <summary>
        /// Execute the job using traditional monolithic approach (fallback)
        /// </summary>
        protected override async Task ExecuteTraditionalJobAsync()
        {
            try
            {
                // Read subscription parameters
                var method = Parameters?.GetValueOrDefault("method", "");
                // When Parameters is null, all three values are null; method then fails validation
                // below.
                var targetAgentHash = Parameters?.GetValueOrDefault("targetAgentHash", AgentHash);
                var apiKey = Parameters?.GetValueOrDefault("apiKey", "");

                LoggingHelper<SubscribeToMethodJob>.LogInformation(
                    $"Starting SignalR subscription (traditional). Method: '{method}', TargetAgent: '{targetAgentHash}', HasApiKey: {!string.IsNullOrEmpty(apiKey)}", UseConsole);

                // Validate required parameters
                if (string.IsNullOrWhiteSpace(method))
                {
                    LoggingHelper<SubscribeToMethodJob>.LogError("method parameter is required but was not provided", UseConsole);
                    return;
                }

                // Subscribe to the specific method
                var subscriptionResult = await ExecuteSignalRSubscriptionTraditional(method, targetAgentHash, apiKey);
                // Monitoring is skipped when the subscription failed; the error text in Item2 is
                // already logged.
                if (subscriptionResult.Item1)
                {
                    // This only waits one second and returns; messages keep arriving through
                    // OnMessageReceived until Dispose.
                    await ExecuteMessageMonitoringTraditional();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<SubscribeToMethodJob>.LogError("Error in traditional execution: " + ex.Message, UseConsole);
            }
        }

        /// <summary>
        /// Execute SignalR subscription using traditional approach (fallback)
        /// </summary>
        private async Task<(bool, string)> ExecuteSignalRSubscriptionTraditional(string method, string? targetAgentHash, string? apiKey)
        {
            try
            {
                // Subscribes once; later runs keep the live subscription.
                if (_subscription != null)
                    return (true, "SignalR subscription already active");

                LoggingHelper<SubscribeToMethodJob>.LogInformation(
                    $"Setting up SignalR subscription for method '{method}' on agent '{targetAgentHash}'", UseConsole);

                // Create new subscription instance
                if (!string.IsNullOrEmpty(apiKey))
                {
                    // With an API key the subscription is bound to the method; without one only
                    // the target agent is passed and the method is unused.
                    _subscription = new Subscribe(apiKey, targetAgentHash, method);
                }
                else
                {
                    _subscription = new Subscribe(targetAgentHash);
                }

                // Set up message received handler
                _subscription.MessageReceived += OnMessageReceived;

                // Start the subscription
                await _subscription.StartAsync();

                LoggingHelper<SubscribeToMethodJob>.LogInformation(
                    $"Successfully started SignalR subscription for method '{method}' on agent '{targetAgentHash}'", UseConsole);

                return (true, "SignalR subscription started successfully");
            }
            catch (Exception ex)
            {
                LoggingHelper<SubscribeToMethodJob>.LogError(
                    $"Error setting up SignalR subscription: {ex.Message}", UseConsole);
                // Exceptions are turned into a false result so the caller decides whether to
                // monitor.
                _subscription = null;
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Execute message monitoring using traditional approach (fallback)
        /// </summary>
        private async Task ExecuteMessageMonitoringTraditional()
        {
            try
            {
                LoggingHelper<SubscribeToMethodJob>.LogInformation("Starting message monitoring - subscription is active and listening for messages", UseConsole);

                // The actual monitoring happens in the message received handler

                await Task.Delay(1000); // Small delay to ensure subscription is established
            }
            catch (Exception ex)
            {
                LoggingHelper<SubscribeToMethodJob>.LogError($"Error during message monitoring: {ex.Message}", UseConsole);
            }
        }

        /// <summary>
        /// Handle received messages
        /// </summary>
        private void OnMessageReceived(string agent, string message)
        {
            try
            {
                // Runs on the subscription's callback thread, so it must not throw back into the
                // connection.
                LoggingHelper<SubscribeToMethodJob>.LogInformation($"SignalR Message Received - Agent: {agent}, Message: {message}", UseConsole);
            }
            catch (Exception ex)
            {
                LoggingHelper<SubscribeToMethodJob>.LogError($"Error handling received message: {ex.Message}", UseConsole);
            }
        }

        /// <summary>
        /// Dispose and cleanup resources
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (_subscription != null)
                {
                    // Handler is detached before disposing so no callback reaches a job being torn
                    // down.
                    _subscription.MessageReceived -= OnMessageReceived;
                    _subscription.Dispose();
                    // Cleared so a second Dispose call skips this block.
                    _subscription = null;

                    LoggingHelper<SubscribeToMethodJob>.LogInformation($"SignalR subscription disposed successfully");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<SubscribeToMethodJob>.LogError($"Error disposing SignalR subscription: {ex.Message}", UseConsole);
            }

            // Called outside the try so base cleanup runs even if disposing the subscription
            // fails.
            base.Dispose();
        }
    }
}
