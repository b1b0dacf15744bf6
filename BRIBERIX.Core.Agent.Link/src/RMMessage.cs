/*
 * Defines the message agents exchange as JSON: its type, sender id, payload, optional target and
 * answered command, and the sender's environment.
 */
namespace BRIBERIX.Core.Agent.Link
{
    /// <summary>
    /// With no serializer options JsonSerializer writes these as integers, so reordering members
    /// changes what other agents decode.
    /// </summary>
    public enum MessageType
    {
        Heartbeat,
        StatusUpdate,
        Command,
        Response,
        ProducerDiscovery,
        ProducerDiscoveryResponse
    }

    public class RMMessage
    {
        public MessageType Type { get; set; }
        public string AgentId { get; set; }
        public string Payload { get; set; }
        public string TargetAgentId { get; set; }
        public string ResponseCommand { get; set; }
        public string Environment { get; set; }

        /// <summary>
        /// System.Text.Json deserializes through this constructor, matching parameters to
        /// properties by name.
        /// </summary>
        public RMMessage(MessageType type, string agentId, string payload, string targetAgentId = null, string responseCommand = null, string environment = null)
        {
            Type = type;
            AgentId = agentId;
            Payload = payload;
            TargetAgentId = targetAgentId;
            ResponseCommand = responseCommand;
            Environment = environment;
        }
    }
}
