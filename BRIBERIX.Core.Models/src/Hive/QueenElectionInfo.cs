namespace BRIBERIX.Core.Models.Hive {
    /// <summary>
    /// Information about Queen election for a hive
    /// </summary>
    public class QueenElectionInfo
    {
        /// <summary>
        /// Elected Queen agent hash
        /// </summary>
        public string QueenHash { get; set; } = string.Empty;

        /// <summary>
        /// Queen agent name
        /// </summary>
        public string QueenName { get; set; } = string.Empty;

        /// <summary>
        /// Hive ID where this queen serves
        /// </summary>
        public string HiveId { get; set; } = string.Empty;

        /// <summary>
        /// Election timestamp
        /// </summary>
        public DateTime ElectedAt { get; set; }

        /// <summary>
        /// Duration of queen reign
        /// </summary>
        public TimeSpan ReignDuration => DateTime.UtcNow - ElectedAt;

        /// <summary>
        /// Number of agents in hive at time of election
        /// </summary>
        public int HiveSizeAtElection { get; set; }

        /// <summary>
        /// Queen election criteria/reasoning
        /// </summary>
        public string ElectionMethod { get; set; } = "Performance-Based";

        /// <summary>
        /// Election score or metric value
        /// </summary>
        public double QueenScore { get; set; }

        /// <summary>
        /// Whether this instance is the Queen
        /// </summary>
        public bool AmIQueen { get; set; }

        /// <summary>
        /// Additional election data
        /// </summary>
        public Dictionary<string, object> ElectionData { get; set; } = new();
    }
}
