using System;
using System.Collections.Generic;

namespace BRIBERIX.Core.Agent.Runtime.Events
{
    /// <summary>
    /// Event arguments for when an agent receives data from another agent
    /// </summary>
    public class AgentDataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Hash of the agent sending the data
        /// </summary>
        public string SenderAgentHash { get; set; }

        /// <summary>
        /// Type of data being received (ping, sensor_value, message, etc.)
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Data payload received from the sender
        /// </summary>
        public Dictionary<string, object> Data { get; set; }

        /// <summary>
        /// Timestamp when the data was received
        /// </summary>
        public DateTime ReceivedAt { get; set; }

        /// <summary>
        /// Hash of the agent receiving the data (this agent)
        /// </summary>
        public string ReceiverAgentHash { get; set; }

        /// <summary>
        /// Optional metadata about the communication
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; }

        /// <summary>
        /// Data and Metadata start empty, never null, so handlers can read or add entries without
        /// checks. ReceivedAt defaults to the UTC time this object was created, unless the creator
        /// sets it.
        /// </summary>
        public AgentDataReceivedEventArgs()
        {
            Data = new Dictionary<string, object>();
            Metadata = new Dictionary<string, string>();
            ReceivedAt = DateTime.UtcNow;
        }
    }
}
