using System;
using System.Collections.Generic;

namespace BRIBERIX.Core.Agent.Runtime.Events
{
    /// <summary>
    /// Event arguments for when another agent requests data from this agent
    /// </summary>
    public class AgentDataRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Hash of the agent requesting the data
        /// </summary>
        public string RequesterAgentHash { get; set; }

        /// <summary>
        /// Requested data type (sensor_readings, power_usage, temperature, etc.)
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Timestamp when the request was made
        /// </summary>
        public DateTime RequestedAt { get; set; }

        /// <summary>
        /// Any specific parameters for the data request
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// Response data that should be sent back (for handlers to populate)
        /// </summary>
        public object ResponseData { get; set; }

        /// <summary>
        /// Flag to indicate if this request has been handled
        /// </summary>
        public bool Handled { get; set; }

        /// <summary>
        /// Handled starts false, so RaiseDataRequested keeps calling handlers until one sets it.
        /// ResponseData stays null until a handler fills it. Parameters starts empty, not null.
        /// </summary>
        public AgentDataRequestedEventArgs()
        {
            Parameters = new Dictionary<string, string>();
            RequestedAt = DateTime.UtcNow;
            Handled = false;
        }
    }
}
