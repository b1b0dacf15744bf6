/*
 * Message addressed to an agent by hash; Method defaults to ReceiveMessage and Level to 0.
 */
namespace BRIBERIX.Core.Helper.Agent;

public class SendAgentMessageRequest {
   public string AgentHash { get; set; }
   public int Level { get; set; } = 0;
   public string Method { get; set; } = "ReceiveMessage";
   public string Message { get; set; }
   public string Caller { get; set; }
}
