/*
 * Carries an agent hash together with a job id.
 */
namespace BRIBERIX.Core.Helper.Agent;

public class RemoveAgentFromJobRequest {
   public string AgentHash { get; set; }
   public int JobId { get; set; }
}
