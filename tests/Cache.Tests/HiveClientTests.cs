using BRIBERIX.Core.Agent.Hive;
using BRIBERIX.Core.Agent.Hive.Extensions;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Models.Hive;
using Microsoft.Extensions.DependencyInjection;

public class HiveClientTests
{
    [Fact]
    public async Task HiveClient_ReadsHiveQueenAndAgentViewsFromCache()
    {
        const string me = "agentAAAA1111", peer = "agentBBBB2222", other = "agentCCCC3333", cachedOnly = "agentDDDD4444";
        var now = DateTime.UtcNow.ToString("s");
        // A file cache gives the queen's values back as JsonElement, as the agent's own cache does.
        using var cache = new FileCacheService(Directory.CreateTempSubdirectory("hive-tests").FullName);
        cache.Set("udp_discovered_agents", new Dictionary<string, Dictionary<string, string>>
        {
            [me] = new() { ["ipAddress"] = "10.20.1.5", ["name"] = "Scale-1", ["lastSeen"] = now },
            [peer] = new() { ["ipAddress"] = "10.20.3.7", ["lastSeen"] = DateTime.UtcNow.AddMinutes(-30).ToString("s") },
            [other] = new() { ["ipAddress"] = "192.168.1.9", ["lastSeen"] = now },
        }, TimeSpan.FromMinutes(5));
        cache.Set("queen_bee_data", new Dictionary<string, object> { ["current_queen"] = me, ["am_i_queen"] = true, ["hive_size"] = 2 }, TimeSpan.FromMinutes(5));
        cache.Set($"agent_info_{cachedOnly}", new { hive_id = "hive-b" }, TimeSpan.FromMinutes(5));

        // Two overloads take (string, optional...): a second argument picks one.
        using var provider = new ServiceCollection().AddSingleton<ICacheService>(cache)
            .AddHiveClient(me, enableAutoRefresh: false).BuildServiceProvider();
        var hive = provider.GetRequiredService<IHiveClient>();

        var current = await hive.GetCurrentHiveAsync();
        Assert.Equal("hive-10-20-x", current.HiveId);
        Assert.Equal("HIVE 10.20.x", current.HiveName);
        Assert.Equal((2, 1, me, "Scale-1"), (current.AgentCount, current.ActiveAgentCount, current.QueenHash, current.QueenName));
        Assert.Equal(HiveHealthStatus.Degraded, current.HealthStatus);

        Assert.True(await hive.IsCurrentAgentQueenAsync());
        Assert.Equal(2, (await hive.GetQueenElectionInfoAsync())!.HiveSizeAtElection);
        Assert.Equal("Scale-1", (await hive.GetCurrentQueenAsync())!.Name);
        Assert.Equal(new[] { me, peer }, (await hive.GetCurrentHiveAgentsAsync()).Select(a => a.AgentHash).Order());
        Assert.False((await hive.GetAgentInfoAsync(cachedOnly))!.IsOnline);
        Assert.Equal(4, (await hive.GetAllKnownAgentHashesAsync()).Count);

        var stats = await hive.GetHiveStatisticsAsync();
        Assert.Equal((2, 3, 2, 1), (stats.TotalHives, stats.TotalAgents, stats.OnlineAgents, stats.HivesWithQueens));

        // The 002 extension methods scan the cache's own folder and read its JsonElement values.
        Assert.Equal(["hive-b"], await cache.GetAllHiveIdsAsync());
        // agent_info_{cachedOnly} and queen_bee_data by pattern, then the known keys udp_discovered_agents and queen_bee_data.
        Assert.Equal(4, await cache.ClearHiveCacheAsync());
    }
}
