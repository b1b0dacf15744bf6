/*
 * Two fragments that run over one shared FragmentContext: the first opens a SignalR subscription
 * and the second watches for the messages it delivers. SignalRSubscriptionFragment reads method,
 * targetAgentHash and apiKey from shared data, creates and starts one Subscribe per fragment
 * instance, and publishes a (success, message, subscription) tuple under "subscription_result" and
 * in the cache. The subscription's handler writes each message, its sender and its UTC arrival
 * time into the shared data of the context from the fragment's most recent run.
 * MessageMonitoringFragment runs only when that tuple reports success, then polls "latest_message"
 * once a second for up to 30 seconds, counting and clearing what it finds. Both fragments return
 * early when the shared "shouldStop" flag is set.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using System;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL;

/// <summary>
/// Sharded fragment for establishing SignalR subscription
/// </summary>
public class SignalRSubscriptionFragment : BaseFragmentCommand
{
    /// <summary>
    /// Each instance gets a fresh GUID in "N" format (32 hex digits, no hyphens), so two instances
    /// of this fragment never share an id.
    /// </summary>
    public override string FragmentId { get; } = $"signalr_subscription_{Guid.NewGuid():N}";
    public override FragmentType Type => FragmentType.Default;
    /// <summary>
    /// Set before StartAsync and cleared if creation or start throws, so a failed attempt is
    /// retried on the next run while a started one is reused.
    /// </summary>
    private Subscribe? _subscription;

    /// <summary>
    /// Context of the latest run; the subscription's messages go to its shared data.
    /// </summary>
    private FragmentContext? _context;

    /// <summary>
    /// Success is false with an ErrorMessage on a stop signal or a missing parameter; otherwise it
    /// mirrors the subscription tuple's success flag, and exceptions become ErrorMessage.
    /// </summary>
    public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
    {
        var fragmentStartTime = DateTime.UtcNow;
        var result = new FragmentResult
        {
            FragmentId = FragmentId,
            Success = false
        };

        try
        {
            LoggingHelper<SignalRSubscriptionFragment>.LogInformation($"Starting SignalR subscription fragment {FragmentId}");

            // Check if we should stop
            if (context.GetSharedData<bool>("shouldStop", false))
            {
                // The stop check comes before any subscription work, so a stopped run never
                // creates a connection.
                result.ErrorMessage = "Fragment stopped due to stop signal";
                return result;
            }

            // Get parameters
            var method = context.GetSharedData<string>("method", "");
            // The default here is empty, so a context without "targetAgentHash" is rejected below
            // rather than falling back to another hash.
            var targetAgentHash = context.GetSharedData<string>("targetAgentHash", "");
            var apiKey = context.GetSharedData<string>("apiKey", "");

            // Validate required parameters
            if (string.IsNullOrWhiteSpace(method))
            {
                result.ErrorMessage = "method parameter is required but was not provided";
                return result;
            }

            if (string.IsNullOrWhiteSpace(targetAgentHash))
            {
                result.ErrorMessage = "targetAgentHash parameter is required but was not provided";
                return result;
            }

            // Execute SignalR subscription
            var subscriptionResult = await ExecuteSignalRSubscriptionAsync(method, targetAgentHash, apiKey, context);

            // Store subscription result in context for next fragment
            context.SetSharedData("subscription_result", subscriptionResult);
            // This is the field, which is null when the start attempt failed.
            context.SetSharedData("subscription_instance", _subscription);

            // Cache subscription result
            var cacheKey = $"signalr_subscription_result_{context.ShardGroupId}";
            // One entry per shard group, for example ShardGroupId "g1" gives
            // "signalr_subscription_result_g1", kept for 30 minutes.
            await context.CacheService.SetAsync(cacheKey, subscriptionResult, TimeSpan.FromMinutes(30));

            result.Success = subscriptionResult.success;
            result.OutputData["subscription_result"] = subscriptionResult;
            result.OutputData["cache_key"] = cacheKey;

            LoggingHelper<SignalRSubscriptionFragment>.LogInformation($"SignalR subscription fragment {FragmentId} completed. Success: {subscriptionResult.success}");
        }
        catch (Exception ex)
        {
            LoggingHelper<SignalRSubscriptionFragment>.LogError($"Error in SignalR subscription fragment {FragmentId}: {ex.Message}");
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            // A finally block also runs on the early returns above, so ExecutionTime and
            // CompletedAt are set on every path, including stop and validation failures.
            result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
            result.CompletedAt = DateTime.UtcNow;
        }

        return result;
    }

    /// <summary>
    /// Contains no await, so it completes synchronously and always returns true.
    /// </summary>
    public override async Task<bool> CanExecuteAsync(FragmentContext context)
    {
        // Can always execute SignalR subscription
        return true;
    }

    /// <summary>
    /// Only a null or empty agent hash is refused.
    /// </summary>
    public override bool CanExecuteOnAgent(string agentHash)
    {
        // Can execute on any agent
        return !string.IsNullOrEmpty(agentHash);
    }

    /// <summary>
    /// Execute SignalR subscription
    /// </summary>
    private async Task<(bool success, string message, Subscribe? subscription)> ExecuteSignalRSubscriptionAsync(string method, string targetAgentHash, string apiKey, FragmentContext context)
    {
        try
        {
            // Subscribes once; later runs keep the live subscription and take its messages.
            _context = context;
            // _context is updated before this early return, so a subscription made in an earlier
            // run sends its messages into the newest context.
            if (_subscription != null)
                return (true, "SignalR subscription already active", _subscription);

            LoggingHelper<SignalRSubscriptionFragment>.LogInformation(
                $"Setting up SignalR subscription for method '{method}' on agent '{targetAgentHash}'");

            // Create new subscription instance
            if (!string.IsNullOrEmpty(apiKey))
            {
                // Only this constructor receives the method; without an API key the subscription
                // is created from the agent hash alone.
                _subscription = new Subscribe(apiKey, targetAgentHash, method);
            }
            else
            {
                _subscription = new Subscribe(targetAgentHash);
            }

            // Set up message received handler
            _subscription.MessageReceived += (agent, message) =>
            {
                // The handler is attached after _context is assigned, and its errors are caught
                // and logged here instead of propagating from the event into the subscription.
                try
                {
                    LoggingHelper<SignalRSubscriptionFragment>.LogInformation($"SignalR Message Received - Agent: {agent}, Message: {message}");

                    // Store received message in context for processing
                    _context!.SetSharedData("latest_message", message);
                    _context.SetSharedData("latest_message_agent", agent);
                    // Stored in UTC so the monitoring fragment can compare it with its own UTC
                    // start time.
                    _context.SetSharedData("latest_message_time", DateTime.UtcNow);
                }
                catch (Exception ex)
                {
                    LoggingHelper<SignalRSubscriptionFragment>.LogError($"Error handling received message in fragment: {ex.Message}");
                }
            };

            // Start the subscription
            await _subscription.StartAsync();

            LoggingHelper<SignalRSubscriptionFragment>.LogInformation(
                $"Successfully started SignalR subscription for method '{method}' on agent '{targetAgentHash}'");

            return (true, "SignalR subscription started successfully", _subscription);
        }
        catch (Exception ex)
        {
            LoggingHelper<SignalRSubscriptionFragment>.LogError($"Error setting up SignalR subscription: {ex.Message}");
            // Clearing the field makes the next run build a new Subscribe instead of reusing the
            // failed one.
            _subscription = null;
            return (false, ex.Message, null);
        }
    }
}

/// <summary>
/// Sharded fragment for monitoring SignalR messages
/// </summary>
public class MessageMonitoringFragment : BaseFragmentCommand
{
    public override string FragmentId { get; } = $"message_monitoring_{Guid.NewGuid():N}";
    public override FragmentType Type => FragmentType.Dependent;

    /// <summary>
    /// Fails early on a stop signal or an unsuccessful subscription tuple; otherwise success comes
    /// from the monitoring loop's result.
    /// </summary>
    public override async Task<FragmentResult> ExecuteAsync(FragmentContext context)
    {
        var fragmentStartTime = DateTime.UtcNow;
        var result = new FragmentResult
        {
            FragmentId = FragmentId,
            Success = false
        };

        try
        {
            LoggingHelper<MessageMonitoringFragment>.LogInformation($"Starting message monitoring fragment {FragmentId}");

            // Check if we should stop
            if (context.GetSharedData<bool>("shouldStop", false))
            {
                result.ErrorMessage = "Fragment stopped due to stop signal";
                return result;
            }

            // Get subscription instance from previous fragment
            var subscriptionResult = context.GetSharedData<(bool success, string message, Subscribe? subscription)>("subscription_result", default);

            // When "subscription_result" is absent, the default tuple has success false and a null
            // message, so a missing result counts as a failure.
            if (!subscriptionResult.success)
            {
                result.ErrorMessage = $"Cannot monitor messages - subscription failed: {subscriptionResult.message}";
                return result;
            }

            // Execute message monitoring
            var monitoringResult = await ExecuteMessageMonitoringAsync(context);

            // Store monitoring result in context
            context.SetSharedData("monitoring_result", monitoringResult);

            // Cache monitoring result
            var cacheKey = $"message_monitoring_result_{context.ShardGroupId}";
            // Cached per shard group like the subscription result, but kept only 5 minutes.
            await context.CacheService.SetAsync(cacheKey, monitoringResult, TimeSpan.FromMinutes(5));

            result.Success = monitoringResult.success;
            result.OutputData["monitoring_result"] = monitoringResult;
            result.OutputData["cache_key"] = cacheKey;

            LoggingHelper<MessageMonitoringFragment>.LogInformation($"Message monitoring fragment {FragmentId} completed. Success: {monitoringResult.success}");
        }
        catch (Exception ex)
        {
            LoggingHelper<MessageMonitoringFragment>.LogError($"Error in message monitoring fragment {FragmentId}: {ex.Message}");
            result.ErrorMessage = ex.Message;
        }
        finally
        {
            result.ExecutionTime = DateTime.UtcNow - fragmentStartTime;
            result.CompletedAt = DateTime.UtcNow;
        }

        return result;
    }

    /// <summary>
    /// Reads the same tuple as ExecuteAsync, so a missing or failed subscription result makes this
    /// false.
    /// </summary>
    public override async Task<bool> CanExecuteAsync(FragmentContext context)
    {
        // Can only execute if subscription was successful
        var subscriptionResult = context.GetSharedData<(bool success, string message, Subscribe? subscription)>("subscription_result", default);
        return subscriptionResult.success;
    }

    public override bool CanExecuteOnAgent(string agentHash)
    {
        // Can execute on any agent
        return !string.IsNullOrEmpty(agentHash);
    }

    /// <summary>
    /// Execute message monitoring
    /// </summary>
    private async Task<(bool success, string message, int messageCount)> ExecuteMessageMonitoringAsync(FragmentContext context)
    {
        try
        {
            LoggingHelper<MessageMonitoringFragment>.LogInformation("Starting message monitoring - subscription is active and listening for messages");

            // Monitor for messages for a certain period or until stopped
            int messageCount = 0;
            // Only messages stamped after this moment are counted, so a message left in shared
            // data from an earlier run is ignored.
            var startTime = DateTime.UtcNow;
            var monitoringDuration = TimeSpan.FromSeconds(30); // Monitor for 30 seconds or until stopped

            // The stop flag and the 30-second limit are checked once per iteration, so a stop
            // takes effect within about one second.
            while ((DateTime.UtcNow - startTime) < monitoringDuration &&
                   !context.GetSharedData<bool>("shouldStop", false))
            {
                // Check for new messages
                var latestMessage = context.GetSharedData<string>("latest_message", "");
                var latestMessageTime = context.GetSharedData<DateTime>("latest_message_time", DateTime.MinValue);

                // The handler keeps only the latest message, so two messages arriving between
                // polls are counted once; clearing the text afterwards stops the same message
                // being counted again on the next poll.
                if (!string.IsNullOrEmpty(latestMessage) && latestMessageTime > startTime)
                {
                    messageCount++;
                    LoggingHelper<MessageMonitoringFragment>.LogInformation($"Processed message #{messageCount}: {latestMessage}");

                    // Clear processed message
                    context.SetSharedData("latest_message", "");
                }

                // Small delay to prevent CPU spinning
                await Task.Delay(1000);
            }

            // Elapsed time is printed with one decimal, for example 30.4 seconds, and can exceed
            // 30 by up to one polling delay.
            LoggingHelper<MessageMonitoringFragment>.LogInformation($"Message monitoring completed. Processed {messageCount} messages in {(DateTime.UtcNow - startTime).TotalSeconds:F1} seconds");

            // Success is reported even when no messages arrived, e.g. a quiet 30 seconds returns
            // (true, "...Processed 0 messages.", 0).
            return (true, $"Message monitoring completed successfully. Processed {messageCount} messages.", messageCount);
        }
        catch (Exception ex)
        {
            LoggingHelper<MessageMonitoringFragment>.LogError($"Error during message monitoring: {ex.Message}");
            // Any exception in the loop ends monitoring with success false and a count of 0,
            // discarding messages already counted.
            return (false, ex.Message, 0);
        }
    }
}
