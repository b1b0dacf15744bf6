using System;

namespace BRIBERIX.Core.Agent.GlobalRegistry
{
    /// <summary>
    /// Configuration for the Global Registry client
    /// </summary>
    public class GlobalRegistryClientConfig
    {
        /// <summary>
        /// Base URL of the registry, without a trailing slash
        /// </summary>
        public string RegistryUrl { get; set; } = string.Empty;

        /// <summary>
        /// Interval between periodic heartbeats after registration
        /// </summary>
        public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromMinutes(1);
    }
}
