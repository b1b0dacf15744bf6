namespace BRIBERIX.Core.Models.GlobalRegistry {
    /// <summary>
    /// An agent as the Global Registry knows it
    /// </summary>
    public class GlobalAgentInfo
    {
        /// <summary>
        /// Device hash that identifies the agent in the registry
        /// </summary>
        public string DeviceHash { get; set; } = string.Empty;
    }
}
