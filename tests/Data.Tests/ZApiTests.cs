using System.Net.Http.Json;
using BRIBERIX.Core.AI.ZApi.Extensions;
using BRIBERIX.Core.AI.ZApi.Helpers;
using BRIBERIX.Core.AI.ZApi.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The Z.AI stand-in, with one account recharged for the tests.
/// </summary>
public sealed class ZApiStandIn : IDisposable
{
    public Server Server { get; } = Server.StandIn("ZApiStandIn");

    public ZApiStandIn()
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", "paid-key");
        http.PostAsync(Server.Address + "/standin/recharge?tokens=1000000", null).Result.EnsureSuccessStatusCode();
    }

    /// <summary>The services as AddZApiServices registers them, for one API key.</summary>
    public IServiceProvider Services(string key = "paid-key")
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["zapi"] = key,
            ["zapiBaseUrl"] = Server.Address + "/api/paas/v4/",
        }).Build();
        return new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddHttpClient().AddZApiServices().BuildServiceProvider();
    }

    public void Dispose() => Server.Dispose();
}

public class ZApiTests(ZApiStandIn zapi) : IClassFixture<ZApiStandIn>
{
    private static readonly byte[] Png2x3 = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 2, 0, 0, 0, 3];

    [Fact]
    public async Task Chat_AnswersWithUsage()
    {
        var helper = zapi.Services().GetRequiredService<ZApiHelper>();
        var (response, usage) = await helper.GetResponseWithUsageAsync("weigh truck seven", "be brief");
        Assert.Equal("weigh truck seven", response);
        Assert.Equal(8, usage!.TotalTokens);
        Assert.Equal("first\nsecond", await helper.CreateConversationAsync(["first", "second"]));
    }

    [Fact]
    public async Task Video_IsPolledUntilCompleted()
    {
        var helper = zapi.Services().GetRequiredService<ZApiHelper>();
        var video = await helper.GenerateVideoAndWaitAsync("a truck on the scale", TimeSpan.FromMinutes(1));
        Assert.True(helper.IsVideoCompleted(video));
        Assert.EndsWith($"/videos/{video.Id}.mp4", helper.GetFirstVideoUrl(video));
    }

    [Fact]
    public async Task FrameAnalysis_ParsesTheModelsJson()
    {
        var analysis = zapi.Services().GetRequiredService<ZApiImageAnalysisService>();
        var result = await analysis.AnalyzeCameraFramesAsync([Png2x3, [.. Png2x3, 1]]);
        Assert.Equal(2, result.FrameCount);
        Assert.True(result.MovementDetected);
        Assert.Equal("frame 1: PNG image 2x3", result.DetectedObjects[0]);
    }

    [Fact]
    public async Task Unpaid_AccountIsReportedAsNeedingRecharge()
    {
        var services = zapi.Services("unpaid-key");
        var result = await services.GetRequiredService<ZApiImageAnalysisService>().AnalyzeSingleFrameAsync(Png2x3);
        Assert.Contains("insufficient balance", Assert.Single(result.SecurityAlerts));
        await Assert.ThrowsAsync<HttpRequestException>(() => services.GetRequiredService<ZApiService>().CreateSimpleVideoAsync("x"));
    }
}
