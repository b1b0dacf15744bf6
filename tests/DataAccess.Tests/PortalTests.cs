using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Agent.Pumps;
using BRIBERIX.Core.Helper.Files;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

/// <summary>
/// 020's web helpers and 016's cache sync against the portal stand-in, which the agent side finds
/// through appsettings.json (ApiBaseAddress, LoggingServerAddress, ApiKey).
/// </summary>
[Collection("stand-ins")]
public class PortalTests(StandIns standIns)
{
    [Fact]
    public async Task PingWebApiHelper_RecordsTheAgentAsRegistered()
    {
        // The agent's start sets the process-wide key from its ApiKey setting.
        HttpHelper.API_KEY = Settings.ApiKey;
        var ping = new PingWebApiHelper();
        await ping.PingMotherShip(new PingRequest { Hash = "agent-ping", Name = "Lane 2", Version = "2.0", CompanyId = 1, SiteId = 1 });
        await ping.TellMotherShipWeAreLeaving(new PingRequest { Hash = "agent-ping", Name = "Lane 2", Version = "2.0" });
        var agent = await standIns.Get("/JobManager/GetAgentConfig?agentHash=agent-ping");
        Assert.Equal(("Lane 2", 1), ((string?)agent!["Name"], (int?)agent["CompanyId"]));
        Assert.NotNull(agent["LastEnd"]);
    }

    [Fact]
    public async Task PumpWebApiHelper_PostsTheScaleReading()
    {
        using var stop = new CancellationTokenSource();
        var scale = standIns.Weigh("ST,GS 001234kg\r\n", stop.Token);
        using (var pump = new PumpWebApiHelper(StandIns.AgentHash) { Parameters = new() { ["readLength"] = "6,8" } }) pump.Cycle();
        stop.Cancel();
        await scale;
        Assert.Equal("001234kg", (string?)(await standIns.Get($"/Pump/GetScale?agentHash={StandIns.AgentHash}"))!["LastReadValue"]);
    }

    [Fact]
    public async Task FileUploaderAndDownloader_RoundTripWholeAndChunkedFiles()
    {
        var (small, large, back) = (Path.Combine(Settings.Dir, "ticket.txt"), Path.Combine(Settings.Dir, "video.bin"), Path.Combine(Settings.Dir, "back.bin"));
        File.WriteAllText(small, "ticket 42");
        File.WriteAllBytes(large, Enumerable.Range(0, 5 * 1024 * 1024).Select(i => (byte)i).ToArray());
        var uploader = new FileUploader(Settings.Portal + "/File/Upload", Settings.ApiKey);
        await uploader.UploadFile(small, "tickets");
        await uploader.UploadFileInChunks(large, "videos");
        var downloader = new FileDownloader(Settings.Portal + "/File/Download", Settings.ApiKey);
        await downloader.DownloadFile("tickets/ticket.txt", back);
        Assert.Equal("ticket 42", File.ReadAllText(back));
        await downloader.DownloadFile("videos/video.bin", back, moveFile: true);
        Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(back));
        await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadFile("videos/video.bin", back));
        // A whole-file upload that fails reaches its caller as a failure.
        var missing = Path.Combine(Settings.Dir, "missing.txt");
        await Assert.ThrowsAsync<FileNotFoundException>(() => uploader.UploadFile(missing));
        await Assert.ThrowsAsync<FileNotFoundException>(() => uploader.UploadFile(missing, "tickets"));
        var nowhere = new FileUploader(Settings.Portal + "/File/Nowhere", Settings.ApiKey);
        await Assert.ThrowsAsync<HttpRequestException>(() => nowhere.UploadFile(small));
        await Assert.ThrowsAsync<HttpRequestException>(() => nowhere.UploadFile(small, "tickets"));
    }

    [Fact]
    public async Task ExecutorHttpHelper_ChecksHealthAndSendsLogs()
    {
        Assert.True(await ExecutorHttpHelper.IsHealthy(Settings.Portal));
        Assert.False(await ExecutorHttpHelper.IsHealthy(Settings.Portal + "/nothing"));
        await ExecutorHttpHelper.Log(new LogRequest { AgentHash = "agent-log", Level = 3, Caller = "test", Message = "scale offline" }, Settings.Portal);
        Assert.True(standIns.PortalSaid("LOG [3] agent-log test: scale offline"));
    }

    [Fact]
    public async Task DistributedCacheSyncService_PostsSetsAndInvalidationsToPeers()
    {
        const string self = "http://127.0.0.1:1";
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CacheSync:FarmServers:0"] = Settings.Portal, ["CacheSync:FarmServers:1"] = self, ["CacheSync:CurrentServerUrl"] = self,
        }).Build();
        var cache = new DistributedCacheSyncService(new MemoryCacheService(), configuration);
        await cache.SetAsync("ticket:42", new { Net = 1234 }, TimeSpan.FromMinutes(5));
        Assert.True(standIns.PortalSaid($"CACHESYNC sync ticket:42 from {self}"));
        cache.Invalidate("ticket:42");
        Assert.True(standIns.PortalSaid($"CACHESYNC invalidate ticket:42 from {self}"));
        Assert.Null(cache.Get<object>("ticket:42"));
    }
}
