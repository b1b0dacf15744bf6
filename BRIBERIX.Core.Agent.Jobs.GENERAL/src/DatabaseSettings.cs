using System.Collections.Generic;

namespace BRIBERIX.Core.Agent.Jobs.GENERAL
{
    /// <summary>
    /// Database settings specifically for GENERAL job testing
    /// </summary>
    public class DatabaseSettings
    {
        /// <summary>
        /// Database server hostname
        /// </summary>
        public string Host { get; set; } = string.Empty;

        /// <summary>
        /// Database server port
        /// </summary>
        public int Port { get; set; } = 1433;

        /// <summary>
        /// Connection timeout in seconds
        /// </summary>
        public int ConnectionTimeout { get; set; } = 30;

        /// <summary>
        /// Whether to enable SSL encryption
        /// </summary>
        public bool EnableSsl { get; set; } = false;

        /// <summary>
        /// Database name to connect to
        /// </summary>
        public string DatabaseName { get; set; } = string.Empty;

        /// <summary>
        /// Additional parameters as key-value pairs for specialized test scenarios
        /// </summary>
        public Dictionary<string, string> AdditionalParameters { get; set; } = new();
    }
}
