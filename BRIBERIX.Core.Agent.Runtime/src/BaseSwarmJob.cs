using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Runtime;

/// <summary>
/// Base job with swarm intelligence capabilities for distributed consensus and coordination
/// </summary>

public abstract class BaseSwarmJob : BaseJobSharding
{
    /// <summary>
    /// Swarm instance ID for cluster identification
    /// </summary>
    protected string SwarmId { get; set; } = string.Empty;
    
    /// <summary>
    /// Role of this job in the swarm (Leader, Worker, Observer)
    /// </summary>
    protected SwarmRole Role { get; set; } = SwarmRole.Worker;
    
    /// <summary>
    /// Current state of this swarm participant
    /// </summary>
    protected SwarmState State { get; set; } = SwarmState.Initializing;
    
    /// <summary>
    /// List of other agents in the swarm
    /// </summary>
    protected HashSet<string> SwarmMembers { get; set; } = [];
    
    /// <summary>
    /// Consensus threshold (0.0-1.0) for decision making
    /// </summary>
    protected double ConsensusThreshold { get; set; } = 0.67; // 67% by default
    
    /// <summary>
    /// Heartbeat tracking for swarm members
    /// </summary>
    protected Dictionary<string, DateTime> MemberHeartbeats { get; set; } = [];
    
    /// <summary>
    /// Shared metrics across the swarm
    /// </summary>
    protected SwarmMetrics Metrics { get; set; } = new();

    protected BaseSwarmJob(
        string agentHash,
        IConfigurationRoot configuration,
        ICacheService cacheService) : base(agentHash, configuration, cacheService)
    {
        LoggingHelper<BaseSwarmJob>.LogInformation($"BaseSwarmJob initialized for agent {agentHash}", false);
    }

    /// <summary>
    /// Initializes swarm participation
    /// </summary>
    protected virtual void InitializeSwarm()
    {
        // A non-empty SwarmId marks the swarm as initialized, so a second OnParametersSet does not
        // start another discovery.
        if (!string.IsNullOrEmpty(SwarmId))
        {
            LoggingHelper<BaseSwarmJob>.LogInformation($"Swarm already initialized with ID: {SwarmId}");
            return;
        }

        // Check if swarm should be enabled in parameters
        if (!ShouldEnableSwarm())
        {
            LoggingHelper<BaseSwarmJob>.LogInformation($"Swarm not enabled for job {Name}");
            return;
        }

        // Generate or join swarm
        SwarmId = GenerateSwarmId();
        // Stays Discovering until the background task below finishes. It becomes Active only after
        // election, or Error on failure.
        State = SwarmState.Discovering;
        
        LoggingHelper<BaseSwarmJob>.LogInformation($"Initializing swarm for job {Name} with ID: {SwarmId}");
        
        // Start swarm discovery
        _ = Task.Run(DiscoverAndJoinSwarmAsync);
    }

    /// <summary>
    /// Generates the swarm ID, the same on every agent running this job
    /// </summary>
    protected virtual string GenerateSwarmId()
    {
        // Agents running the same job name and JobId get the same ID, so they join one swarm.
        return $"swarm_{Name}_{JobId}";
    }

    /// <summary>
    /// Determines if swarm mode should be enabled
    /// </summary>
    protected virtual bool ShouldEnableSwarm()
    {
        // Only the parameter value "true" (any case) enables the swarm. Null parameters, a missing
        // key, "1" and "yes" all leave it off.
        var enableSwarm = Parameters?.GetValueOrDefault("use_swarm", "false");
        return enableSwarm?.ToLower() == "true";
    }

    /// <summary>
    /// Discovers and joins an existing swarm or creates a new one
    /// </summary>
    protected virtual async Task DiscoverAndJoinSwarmAsync()
    {
        try
        {
            LoggingHelper<BaseSwarmJob>.LogInformation($"Discovering swarm members for {SwarmId}");
            
            // Discover other agents running similar jobs
            var availableAgents = await GetAvailableAgentsAsync();
            
            // Announce presence to swarm
            await AnnounceToSwarmAsync();
            
            // Wait for other members to respond
            await Task.Delay(TimeSpan.FromSeconds(5));
            
            // Get current swarm members from cache
            var swarmKey = $"swarm_members_{SwarmId}";
            // The shared set replaces the local one. Self is added next because the announce step
            // swallows its own errors and the cache entry can expire.
            var members = CacheService.Get<HashSet<string>>(swarmKey) ?? new HashSet<string>();
            SwarmMembers = members;
            SwarmMembers.Add(AgentHash);
            
            LoggingHelper<BaseSwarmJob>.LogInformation($"Swarm {SwarmId} discovered {SwarmMembers.Count} members");
            
            // Elect leader using distributed consensus
            await ElectLeaderAsync();
            
            // Update state
            State = SwarmState.Active;
            
            // Start swarm monitoring
            _ = Task.Run(MonitorSwarmHealthAsync);
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error discovering swarm: {ex.Message}");
            State = SwarmState.Error;
        }
    }

    /// <summary>
    /// Announces this agent's presence to the swarm
    /// </summary>
    protected virtual async Task AnnounceToSwarmAsync()
    {
        try
        {
            var announcement = new
            {
                SwarmId = SwarmId,
                AgentHash = AgentHash,
                JobName = Name,
                JobId = JobId,
                Timestamp = DateTime.UtcNow,
                Capabilities = GetSwarmCapabilities()
            };

            var key = $"swarm_announcement_{SwarmId}_{AgentHash}";
            // Ten-minute lifetime. The members set is rewritten on each announce and again on
            // Dispose.
            CacheService.Set(key, announcement, TimeSpan.FromMinutes(10));
            
            // Add to swarm members
            var swarmKey = $"swarm_members_{SwarmId}";
            var members = CacheService.Get<HashSet<string>>(swarmKey) ?? [];
            members.Add(AgentHash);
            CacheService.Set(swarmKey, members, TimeSpan.FromMinutes(10));
            
            LoggingHelper<BaseSwarmJob>.LogInformation($"Announced presence to swarm {SwarmId}");
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error announcing to swarm: {ex.Message}");
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Gets swarm capabilities for this job type
    /// </summary>
    protected virtual Dictionary<string, object> GetSwarmCapabilities()
    {
        // Override in derived classes to specify job-specific capabilities
        return new Dictionary<string, object>
        {
            { "can_lead", true },
            { "can_process", true },
            { "can_coordinate", true },
            { "fragment_count", Fragments.Count }
        };
    }

    /// <summary>
    /// Elects a leader using distributed consensus
    /// </summary>
    protected virtual async Task ElectLeaderAsync()
    {
        try
        {
            LoggingHelper<BaseSwarmJob>.LogInformation($"Starting leader election for swarm {SwarmId}");
            
            // Simple election based on hash comparison (first in sorted order becomes leader)
            var sortedMembers = SwarmMembers.OrderBy(h => h).ToList();
            var electedLeader = sortedMembers.FirstOrDefault();
            
            if (electedLeader == AgentHash)
            {
                Role = SwarmRole.Leader;
                LoggingHelper<BaseSwarmJob>.LogInformation($"Elected as LEADER for swarm {SwarmId}");
                
                var leaderKey = $"swarm_leader_{SwarmId}";
                // Only the elected leader writes the leader key. Workers never write it.
                CacheService.Set(leaderKey, AgentHash, TimeSpan.FromMinutes(10));
            }
            else
            {
                Role = SwarmRole.Worker;
                LoggingHelper<BaseSwarmJob>.LogInformation($"Elected as WORKER for swarm {SwarmId} (Leader: {electedLeader?.Substring(0, 8)}...)");
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error during leader election: {ex.Message}");
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Monitors swarm health and handles member failures
    /// </summary>
    protected virtual async Task MonitorSwarmHealthAsync()
    {
        try
        {
            // The loop ticks every 10 s until the state leaves Active or a stop is requested.
            while (State == SwarmState.Active && !ShouldStop)
            {
                // Send heartbeat
                await SendHeartbeatAsync();
                
                // Check member health
                await CheckMemberHealthAsync();
                
                // Update metrics
                UpdateSwarmMetrics();
                
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error monitoring swarm health: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends heartbeat to indicate this member is alive
    /// </summary>
    protected virtual async Task SendHeartbeatAsync()
    {
        try
        {
            var heartbeat = new
            {
                AgentHash = AgentHash,
                SwarmId = SwarmId,
                Role = Role.ToString(),
                Timestamp = DateTime.UtcNow,
                IsRunning = IsRunning,
                Metrics = Metrics
            };

            var key = $"swarm_heartbeat_{SwarmId}_{AgentHash}";
            // Two-minute lifetime against a 10 s send interval. A member is judged dead only after
            // about 12 missed beats, once its entry has expired.
            CacheService.Set(key, heartbeat, TimeSpan.FromMinutes(2));

            if (Role == SwarmRole.Leader)
            {
                CacheService.Set($"swarm_leader_{SwarmId}", AgentHash, TimeSpan.FromMinutes(10));
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error sending heartbeat: {ex.Message}");
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Checks health of other swarm members
    /// </summary>
    protected virtual async Task CheckMemberHealthAsync()
    {
        try
        {
            var unhealthyMembers = new List<string>();
            
            // Iterates over a copy because members are removed from the set afterwards.
            foreach (var member in SwarmMembers.ToList())
            {
                if (member == AgentHash) continue; // Skip self
                
                var key = $"swarm_heartbeat_{SwarmId}_{member}";
                var heartbeat = CacheService.Get<object>(key);
                
                if (heartbeat == null)
                {
                    // Member hasn't sent heartbeat, might be dead
                    unhealthyMembers.Add(member);
                }
            }
            
            // Remove unhealthy members
            foreach (var member in unhealthyMembers)
            {
                // Removal affects only this agent's view. The shared members set in the cache is
                // not updated here.
                SwarmMembers.Remove(member);
                MemberHeartbeats.Remove(member);
                LoggingHelper<BaseSwarmJob>.LogWarning($"Removed unhealthy member {member.Substring(0, 8)}... from swarm {SwarmId}");
            }
            
            // If we lost the leader, trigger re-election
            if (unhealthyMembers.Any())
            {
                var leaderKey = $"swarm_leader_{SwarmId}";
                var currentLeader = CacheService.Get<string>(leaderKey);
                
                // Re-election runs only if a removed member matches the cached leader.
                if (unhealthyMembers.Contains(currentLeader ?? ""))
                {
                    LoggingHelper<BaseSwarmJob>.LogWarning($"Leader is unhealthy, re-electing...");
                    await ElectLeaderAsync();
                }
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error checking member health: {ex.Message}");
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Proposes an action to the swarm and waits for consensus
    /// </summary>
    /// <param name="proposalId">Unique proposal identifier</param>
    /// <param name="proposalData">Data for the proposal</param>
    /// <returns>True if consensus reached</returns>
    protected virtual async Task<bool> ProposeAndWaitForConsensusAsync(string proposalId, object proposalData)
    {
        try
        {
            LoggingHelper<BaseSwarmJob>.LogInformation($"Proposing {proposalId} to swarm {SwarmId}");
            
            // Submit proposal
            var proposalKey = $"swarm_proposal_{SwarmId}_{proposalId}";
            CacheService.Set(proposalKey, proposalData, TimeSpan.FromMinutes(5));
            
            // Wait for votes
            await Task.Delay(TimeSpan.FromSeconds(10));
            
            // Count votes
            var votes = await CountVotesAsync(proposalId);
            // The denominator is all known members, not voters, so a missing vote has the same
            // effect as a no vote.
            var totalMembers = SwarmMembers.Count;
            var yesVotes = votes.Count(v => v.Value);
            
            // Check consensus
            var consensusReached = (double)yesVotes / totalMembers >= ConsensusThreshold;
            
            LoggingHelper<BaseSwarmJob>.LogInformation($"Consensus for {proposalId}: {yesVotes}/{totalMembers} votes ({consensusReached})");
            
            return consensusReached;
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error in consensus: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Votes on a proposal
    /// </summary>
    protected virtual async Task VoteOnProposalAsync(string proposalId, bool vote)
    {
        try
        {
            var voteKey = $"swarm_vote_{SwarmId}_{proposalId}_{AgentHash}";
            CacheService.Set(voteKey, vote, TimeSpan.FromMinutes(5));
            
            LoggingHelper<BaseSwarmJob>.LogInformation($"Voted {vote} on proposal {proposalId}");
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error voting: {ex.Message}");
        }
        
        await Task.CompletedTask;
    }

    /// <summary>
    /// Counts votes for a proposal
    /// </summary>
    protected virtual async Task<Dictionary<string, bool>> CountVotesAsync(string proposalId)
    {
        var votes = new Dictionary<string, bool>();
        
        try
        {
            foreach (var member in SwarmMembers)
            {
                var voteKey = $"swarm_vote_{SwarmId}_{proposalId}_{member}";
                var vote = CacheService.Get<bool?>(voteKey);
                
                // Members with no vote entry are left out. Votes from agents not in SwarmMembers
                // are never read.
                if (vote.HasValue)
                {
                    votes[member] = vote.Value;
                }
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error counting votes: {ex.Message}");
        }
        
        await Task.CompletedTask;
        return votes;
    }

    /// <summary>
    /// Updates swarm metrics
    /// </summary>
    protected virtual void UpdateSwarmMetrics()
    {
        Metrics.MemberCount = SwarmMembers.Count;
        Metrics.LastUpdate = DateTime.UtcNow;
        Metrics.Role = Role.ToString();
        Metrics.State = State.ToString();
    }

    /// <summary>
    /// Gets swarm status
    /// </summary>
    protected virtual async Task<Dictionary<string, object>> GetSwarmStatusAsync()
    {
        var status = new Dictionary<string, object>
        {
            { "swarm_id", SwarmId },
            { "agent_hash", AgentHash },
            { "role", Role.ToString() },
            { "state", State.ToString() },
            { "member_count", SwarmMembers.Count },
            { "members", SwarmMembers.ToList() },
            { "consensus_threshold", ConsensusThreshold },
            { "metrics", Metrics }
        };
        
        await Task.CompletedTask;
        return status;
    }

    public override void OnParametersSet()
    {
        // The base call runs first, presumably so Parameters is in place before ShouldEnableSwarm
        // reads it.
        base.OnParametersSet();
        
        // Initialize swarm after parameters are set
        InitializeSwarm();
    }

    public override void Dispose()
    {
        try
        {
            // Leave swarm gracefully
            if (!string.IsNullOrEmpty(SwarmId))
            {
                // Runs only if the swarm was initialized. The local member set, minus this agent,
                // is written back over the shared entry.
                SwarmMembers.Remove(AgentHash);
                
                // Update cache to remove this member
                var swarmKey = $"swarm_members_{SwarmId}";
                CacheService.Set(swarmKey, SwarmMembers, TimeSpan.FromMinutes(10));
                
                LoggingHelper<BaseSwarmJob>.LogInformation($"Left swarm {SwarmId}");
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<BaseSwarmJob>.LogError($"Error leaving swarm: {ex.Message}");
        }
        finally
        {
            base.Dispose();
        }
    }
}
