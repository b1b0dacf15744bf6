namespace BRIBERIX.Core.Models.GlobalRegistry {
    /// <summary>
    /// Message routing information
    /// </summary>
    public class MessageRoute
    {
        /// <summary>
        /// Source device hash
        /// </summary>
        public string SourceDeviceHash { get; set; } = string.Empty;

        /// <summary>
        /// Target device hash
        /// </summary>
        public string TargetDeviceHash { get; set; } = string.Empty;

        /// <summary>
        /// Intermediate routing nodes
        /// </summary>
        public List<string> RouteHops { get; set; } = new();

        /// <summary>
        /// Preferred communication protocol for this route
        /// </summary>
        public string PreferredProtocol { get; set; } = string.Empty;

        /// <summary>
        /// Route latency in milliseconds
        /// </summary>
        public int EstimatedLatencyMs { get; set; }

        /// <summary>
        /// Route reliability score (0.0 to 1.0)
        /// </summary>
        public double ReliabilityScore { get; set; }

        /// <summary>
        /// Last used timestamp
        /// </summary>
        public DateTime LastUsed { get; set; }

        /// <summary>
        /// Whether this route is currently active
        /// </summary>
        public bool IsActive { get; set; }
    }
}
