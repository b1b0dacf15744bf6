using BRIBERIX.Core.Helper.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace BRIBERIX.Core.Agent.Runtime.Events
{
    /// <summary>
    /// Event manager specifically designed for agent-to-agent communication
    /// </summary>
    public class AgentCommunicationEventManager
    {
        /// <summary>
        /// One shared instance per process. The constructor is private, so every subscriber and
        /// every raiser works on the same handler tables.
        /// </summary>
        private static AgentCommunicationEventManager _instance;
        private static readonly object _lock = new object();

        // Event handlers by data type
        private readonly ConcurrentDictionary<string, List<EventHandler<AgentDataReceivedEventArgs>>> _dataReceivedHandlers;
        /// <summary>
        /// Keys use the default string comparer, which is ordinal and case-sensitive, so "Ping" and
        /// "ping" are separate subscriptions.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<EventHandler<AgentDataRequestedEventArgs>>> _dataRequestedHandlers;
        private readonly ConcurrentDictionary<string, List<EventHandler<AgentNotificationReceivedEventArgs>>> _notificationHandlers;

        // Global event handlers (receive all events)
        private EventHandler<AgentDataReceivedEventArgs> _globalDataReceived;
        /// <summary>
        /// Global handlers are multicast delegates, not lists. They run after the type-specific
        /// handlers and receive every event whatever its type.
        /// </summary>
        private EventHandler<AgentDataRequestedEventArgs> _globalDataRequested;
        private EventHandler<AgentNotificationReceivedEventArgs> _globalNotificationReceived;

        public static AgentCommunicationEventManager Instance
        {
            get
            {
                // Double-checked locking. The outer check skips the lock once the instance exists.
                // The inner check stops two threads that both saw null from each creating an
                // instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new AgentCommunicationEventManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private AgentCommunicationEventManager()
        {
            _dataReceivedHandlers = new ConcurrentDictionary<string, List<EventHandler<AgentDataReceivedEventArgs>>>();
            _dataRequestedHandlers = new ConcurrentDictionary<string, List<EventHandler<AgentDataRequestedEventArgs>>>();
            _notificationHandlers = new ConcurrentDictionary<string, List<EventHandler<AgentNotificationReceivedEventArgs>>>();
        }

        #region Data Received Events

        /// <summary>
        /// Subscribes to data received events for a specific data type
        /// </summary>
        public void SubscribeToDataReceived(string dataType, EventHandler<AgentDataReceivedEventArgs> handler)
        {
            // Under contention GetOrAdd may run the factory more than once, but only one list is
            // stored and returned. All subscribers of a type therefore share one list.
            var handlers = _dataReceivedHandlers.GetOrAdd(dataType, _ => new List<EventHandler<AgentDataReceivedEventArgs>>());

            // List<T> is not thread-safe. Every read and write of a handler list locks on that
            // list instance, and the raise path takes the same lock to copy it.
            lock (handlers)
            {
                // This uses delegate equality, so the same method on the same target is not added
                // twice. A single unsubscribe then removes it completely.
                if (!handlers.Contains(handler))
                {
                    handlers.Add(handler);
                    LoggingHelper<AgentCommunicationEventManager>.LogInformation($"📨 Subscribed to data type: {dataType} (Total subscribers: {handlers.Count})");
                }
            }
        }

        /// <summary>
        /// Subscribes to all data received events
        /// </summary>
        public void SubscribeToAllDataReceived(EventHandler<AgentDataReceivedEventArgs> handler)
        {
            // Delegate combination adds the handler even if it is already there, so subscribing
            // twice means two calls per event. Only ClearAllSubscriptions removes global handlers.
            _globalDataReceived += handler;
            LoggingHelper<AgentCommunicationEventManager>.LogInformation("📨 Subscribed to all data received events");
        }

        /// <summary>
        /// Unsubscribes from data received events
        /// </summary>
        public void UnsubscribeFromDataReceived(string dataType, EventHandler<AgentDataReceivedEventArgs> handler)
        {
            // An unknown type does nothing. A list that becomes empty stays in the dictionary, so
            // its type still appears in GetStatistics.
            if (_dataReceivedHandlers.TryGetValue(dataType, out var handlers))
            {
                lock (handlers)
                {
                    // Removes one occurrence. A handler that was never added is ignored, but the
                    // removal is still logged.
                    handlers.Remove(handler);
                    LoggingHelper<AgentCommunicationEventManager>.LogInformation($"📨 Unsubscribed from data type: {dataType} (Remaining subscribers: {handlers.Count})");
                }
            }
        }

        /// <summary>
        /// Raises a data received event
        /// </summary>
        public void RaiseDataReceived(AgentDataReceivedEventArgs args)
        {
            // Never throws to the caller. Type-specific handlers run first, then global ones.
            // Global handlers run even when no type-specific list exists.
            try
            {
                LoggingHelper<AgentCommunicationEventManager>.LogInformation($"📨 Raising data received event - Type: {args.DataType}, From: {args.SenderAgentHash.Substring(0, 8)}...");

                // Raise type-specific handlers
                if (_dataReceivedHandlers.TryGetValue(args.DataType, out var handlers))
                {
                    List<EventHandler<AgentDataReceivedEventArgs>> handlersCopy;
                    lock (handlers)
                    {
                        // Copy under the lock and invoke outside it. Handlers can then subscribe
                        // or unsubscribe during dispatch without deadlock or a collection-modified
                        // exception, and their changes apply from the next raise.
                        handlersCopy = new List<EventHandler<AgentDataReceivedEventArgs>>(handlers);
                    }

                    foreach (var handler in handlersCopy)
                    {
                        // Each handler is isolated: if it throws, only the message is logged and
                        // the remaining handlers still run.
                        try
                        {
                            handler?.Invoke(this, args);
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<AgentCommunicationEventManager>.LogError($"Error in data received handler for {args.DataType}: {ex.Message}");
                        }
                    }

                    LoggingHelper<AgentCommunicationEventManager>.LogInformation($"📨 Notified {handlersCopy.Count} type-specific handlers for {args.DataType}");
                }

                // Raise global handlers
                _globalDataReceived?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentCommunicationEventManager>.LogError($"Error raising data received event: {ex.Message}");
            }
        }

        #endregion

        #region Data Requested Events

        /// <summary>
        /// Subscribes to data requested events for a specific data type
        /// </summary>
        public void SubscribeToDataRequested(string dataType, EventHandler<AgentDataRequestedEventArgs> handler)
        {
            var handlers = _dataRequestedHandlers.GetOrAdd(dataType, _ => new List<EventHandler<AgentDataRequestedEventArgs>>());

            lock (handlers)
            {
                if (!handlers.Contains(handler))
                {
                    handlers.Add(handler);
                    LoggingHelper<AgentCommunicationEventManager>.LogInformation($"📥 Subscribed to data request type: {dataType} (Total subscribers: {handlers.Count})");
                }
            }
        }

        /// <summary>
        /// Subscribes to all data requested events
        /// </summary>
        public void SubscribeToAllDataRequested(EventHandler<AgentDataRequestedEventArgs> handler)
        {
            _globalDataRequested += handler;
            LoggingHelper<AgentCommunicationEventManager>.LogInformation("📥 Subscribed to all data requested events");
        }

        /// <summary>
        /// Unsubscribes from data requested events
        /// </summary>
        public void UnsubscribeFromDataRequested(string dataType, EventHandler<AgentDataRequestedEventArgs> handler)
        {
            if (_dataRequestedHandlers.TryGetValue(dataType, out var handlers))
            {
                lock (handlers)
                {
                    handlers.Remove(handler);
                    LoggingHelper<AgentCommunicationEventManager>.LogInformation($"📥 Unsubscribed from data request type: {dataType} (Remaining subscribers: {handlers.Count})");
                }
            }
        }

        /// <summary>
        /// Raises a data requested event
        /// </summary>
        public AgentDataRequestedEventArgs RaiseDataRequested(AgentDataRequestedEventArgs args)
        {
            // Handlers answer by setting ResponseData and Handled on this same args object. It is
            // returned to the caller, also when dispatch fails.
            try
            {
                LoggingHelper<AgentCommunicationEventManager>.LogInformation($"📥 Raising data requested event - Type: {args.DataType}, From: {args.RequesterAgentHash.Substring(0, 8)}...");

                // Raise type-specific handlers
                if (_dataRequestedHandlers.TryGetValue(args.DataType, out var handlers))
                {
                    List<EventHandler<AgentDataRequestedEventArgs>> handlersCopy;
                    lock (handlers)
                    {
                        handlersCopy = new List<EventHandler<AgentDataRequestedEventArgs>>(handlers);
                    }

                    // Handled is checked only after a handler runs. So even if the args arrive
                    // with Handled already true, the first type-specific handler still runs before
                    // the loop stops.
                    foreach (var handler in handlersCopy)
                    {
                        try
                        {
                            handler?.Invoke(this, args);

                            // If a handler marks the request as handled, we can stop (first handler wins)
                            if (args.Handled)
                            {
                                LoggingHelper<AgentCommunicationEventManager>.LogInformation($"📥 Data request handled by a subscriber for {args.DataType}");
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // If a handler throws after setting Handled, the check above is
                            // skipped and the next handler runs.
                            LoggingHelper<AgentCommunicationEventManager>.LogError($"Error in data requested handler for {args.DataType}: {ex.Message}");
                        }
                    }
                }

                // Raise global handlers only if not already handled
                if (!args.Handled)
                {
                    // Global handlers only see requests that no type-specific handler claimed. All
                    // global delegates run in sequence, so a later one can overwrite ResponseData
                    // set by an earlier one.
                    _globalDataRequested?.Invoke(this, args);
                }

                return args;
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentCommunicationEventManager>.LogError($"Error raising data requested event: {ex.Message}");
                return args;
            }
        }

        #endregion

        #region Notification Events

        /// <summary>
        /// Subscribes to notification events for a specific notification type
        /// </summary>
        public void SubscribeToNotifications(string notificationType, EventHandler<AgentNotificationReceivedEventArgs> handler)
        {
            // Notification types have their own table, separate from the data types, even when the
            // names match.
            var handlers = _notificationHandlers.GetOrAdd(notificationType, _ => new List<EventHandler<AgentNotificationReceivedEventArgs>>());

            lock (handlers)
            {
                if (!handlers.Contains(handler))
                {
                    handlers.Add(handler);
                    LoggingHelper<AgentCommunicationEventManager>.LogInformation($"🔔 Subscribed to notification type: {notificationType} (Total subscribers: {handlers.Count})");
                }
            }
        }

        /// <summary>
        /// Subscribes to all notification events
        /// </summary>
        public void SubscribeToAllNotifications(EventHandler<AgentNotificationReceivedEventArgs> handler)
        {
            _globalNotificationReceived += handler;
            LoggingHelper<AgentCommunicationEventManager>.LogInformation("🔔 Subscribed to all notification events");
        }

        /// <summary>
        /// Unsubscribes from notification events
        /// </summary>
        public void UnsubscribeFromNotifications(string notificationType, EventHandler<AgentNotificationReceivedEventArgs> handler)
        {
            if (_notificationHandlers.TryGetValue(notificationType, out var handlers))
            {
                lock (handlers)
                {
                    handlers.Remove(handler);
                    LoggingHelper<AgentCommunicationEventManager>.LogInformation($"🔔 Unsubscribed from notification type: {notificationType} (Remaining subscribers: {handlers.Count})");
                }
            }
        }

        /// <summary>
        /// Raises a notification received event
        /// </summary>
        public void RaiseNotificationReceived(AgentNotificationReceivedEventArgs args)
        {
            try
            {
                LoggingHelper<AgentCommunicationEventManager>.LogInformation($"🔔 Raising notification event - Type: {args.NotificationType}, From: {args.SenderAgentHash.Substring(0, 8)}...");

                // Raise type-specific handlers
                if (_notificationHandlers.TryGetValue(args.NotificationType, out var handlers))
                {
                    List<EventHandler<AgentNotificationReceivedEventArgs>> handlersCopy;
                    // Same snapshot-then-invoke pattern as RaiseDataReceived.
                    lock (handlers)
                    {
                        handlersCopy = new List<EventHandler<AgentNotificationReceivedEventArgs>>(handlers);
                    }

                    foreach (var handler in handlersCopy)
                    {
                        try
                        {
                            handler?.Invoke(this, args);
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<AgentCommunicationEventManager>.LogError($"Error in notification handler for {args.NotificationType}: {ex.Message}");
                        }
                    }

                    LoggingHelper<AgentCommunicationEventManager>.LogInformation($"🔔 Notified {handlersCopy.Count} type-specific handlers for {args.NotificationType}");
                }

                // Raise global handlers
                _globalNotificationReceived?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                LoggingHelper<AgentCommunicationEventManager>.LogError($"Error raising notification event: {ex.Message}");
            }
        }

        #endregion

        #region Statistics and Management

        /// <summary>
        /// Gets current event subscription statistics
        /// </summary>
        public Dictionary<string, object> GetStatistics()
        {
            // Diagnostic snapshot. Subscriber counts include types whose lists are now empty.
            return new Dictionary<string, object>
            {
                ["data_received_types"] = _dataReceivedHandlers.Keys.ToList(),
                ["data_received_subscribers"] = _dataReceivedHandlers.Sum(kvp => kvp.Value.Count),
                ["data_requested_types"] = _dataRequestedHandlers.Keys.ToList(),
                ["data_requested_subscribers"] = _dataRequestedHandlers.Sum(kvp => kvp.Value.Count),
                ["notification_types"] = _notificationHandlers.Keys.ToList(),
                ["notification_subscribers"] = _notificationHandlers.Sum(kvp => kvp.Value.Count),
                ["has_global_data_received"] = _globalDataReceived != null,
                ["has_global_data_requested"] = _globalDataRequested != null,
                ["has_global_notifications"] = _globalNotificationReceived != null
            };
        }

        /// <summary>
        /// Clears all subscriptions (useful for cleanup)
        /// </summary>
        public void ClearAllSubscriptions()
        {
            // A raise that has already copied its handler list still finishes with the old
            // handlers. After this call every subscriber must subscribe again.
            _dataReceivedHandlers.Clear();
            _dataRequestedHandlers.Clear();
            _notificationHandlers.Clear();

            _globalDataReceived = null;
            _globalDataRequested = null;
            _globalNotificationReceived = null;

            LoggingHelper<AgentCommunicationEventManager>.LogInformation("🧹 Cleared all agent communication event subscriptions");
        }

        #endregion
    }
}
