/*
 * Pairs an agent hash with its parameters held as one string.
 */
namespace BRIBERIX.Core.Helper.Agent;

public class SaveAgentParametersRequest
{
   public string Hash { get; set; }
   public string Parameters { get; set; }
}
