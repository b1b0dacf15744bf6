/*
 * Holds mutable swarm statistics; by default a new instance is a Worker in the Initializing state,
 * stamped with the current UTC time.
 */
namespace BRIBERIX.Core.Agent.Runtime
{
    public class SwarmMetrics
    {
        public int MemberCount { get; set; }
        public string Role { get; set; } = "Worker";
        public string State { get; set; } = "Initializing";
        public int TasksCompleted { get; set; }
        public int TasksFailed { get; set; }
        public double AverageResponseTime { get; set; }
        public DateTime LastUpdate { get; set; } = DateTime.UtcNow;
    }
}
