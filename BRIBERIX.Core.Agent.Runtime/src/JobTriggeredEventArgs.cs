/*
 * Carries the data for a job trigger event: the agent hash, scale data, tag data and a general
 * message, all set once in the constructor.
 */
namespace BRIBERIX.Core.Agent.Runtime
{
    public class JobTriggeredEventArgs : EventArgs
    {
        /// <summary>
        /// Uses local time, not UTC, taken when the args object is created.
        /// </summary>
        public DateTime DateTime { get; } = DateTime.Now;
        public string GeneralMessage { get; }
        public string TagData { get; }
        public string ScaleData { get; }
        public string AgentHash { get; }
        
        public JobTriggeredEventArgs(string agentHash, string scaleData, string tagData, string generalMessage)
        {
            AgentHash = agentHash;
            ScaleData = scaleData;
            TagData = tagData;
            GeneralMessage = generalMessage;
        }
    }
}
