using System;
using System.Collections.Generic;

namespace BRIBERIX.Core.Agent.Runtime.Events
{
    /// <summary>
    /// Event arguments for when another agent sends a notification to this agent
    /// </summary>
    public class AgentNotificationReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Hash of the agent sending the notification
        /// </summary>
        public string SenderAgentHash { get; set; }

        /// <summary>
        /// Type of notification (status_update, alert, action_required, etc.)
        /// </summary>
        public string NotificationType { get; set; }

        /// <summary>
        /// Notification message content
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Additional data associated with the notification
        /// </summary>
        public Dictionary<string, object> AdditionalData { get; set; }

        /// <summary>
        /// Timestamp when the notification was received
        /// </summary>
        public DateTime ReceivedAt { get; set; }

        /// <summary>
        /// AdditionalData starts empty, not null. ReceivedAt is the UTC creation time of this
        /// object. Message has no default and may be null.
        /// </summary>
        public AgentNotificationReceivedEventArgs()
        {
            AdditionalData = new Dictionary<string, object>();
            ReceivedAt = DateTime.UtcNow;
        }
    }
}
