/*
 * Names the lifecycle states of a swarm and the roles an agent can hold in it.
 */
namespace BRIBERIX.Core.Agent.Runtime
{
    public enum SwarmState
    {
        Initializing,
        Discovering,
        Active,
        Degraded,
        Error,
        Shutdown
    }
    public enum SwarmRole { Leader, Worker, Observer }
}
