using System.Net;
using System.Net.Sockets;
using BRIBERIX.Core.Agent.WebServer;
using BRIBERIX.Core.Helper.Configuration;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace Foundation.Tests;

public class FoundationTests
{
    [Fact]
    public void TypedLogLineGoesToTheDaysFileWithItsCategory()
    {
        var message = "foundation-test " + Guid.NewGuid();
        var fileName = LoggingHelper.FileLogger.LogFileName;
        Assert.Equal($"{DateTime.Now:MMddyyyy}-BRIBERIX.log", Path.GetFileName(fileName));
        // Another process starting its logger archives the .log files, so the line is logged again until seen.
        var found = false;
        for (var i = 0; i < 30 && !found; i++)
        {
            if (i % 10 == 0) LoggingHelper<FoundationTests>.LogInformation(message);
            Thread.Sleep(200);
            using var reader = new StreamReader(new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            found = reader.ReadToEnd().Contains($"[INFORMATION] [{Environment.MachineName}] [{typeof(FoundationTests).FullName}]: {message}");
        }
        Assert.True(found);
    }

    [Fact]
    public void AppSettingsValueIsSetAndReadBackWithoutTouchingTheRest()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "appsettings.json");
        File.WriteAllText(file, "{\"Api\":{\"Url\":\"http://127.0.0.1:1\"},\"ApiKey\":\"k\"}");
        ConfigurationRootHelper.SetAppSettingValue("Api:Timeout", "30", file);
        Assert.Equal("30", ConfigurationRootHelper.GetAppSettingValue("Api:Timeout", file));
        Assert.Equal("http://127.0.0.1:1", ConfigurationRootHelper.GetAppSettingValue("Api:Url", file));
        Assert.Equal("k", ConfigurationRootHelper.GetAppSettingValue("ApiKey", file));
        // The environment's appsettings-dev/-prod/-local.json is missing there, so appsettings.json is read instead.
        var builder = new ConfigurationBuilder().SetBasePath(Path.GetDirectoryName(file)!);
        Assert.Equal("30", ConfigurationRootHelper.ConfigureEnvironmentBasedSettings(builder).Build()["Api:Timeout"]);
    }

    [Fact]
    public async Task WebServerAnswersFromItsCallbacks()
    {
        var server = new WebServer();
        server.OnGeneralDataGet(() => "\"general\"");
        server.OnCacheDataGet(key => $"\"value-of-{key}\"");
        server.OnProducerDiscovery(request => Task.FromResult($"{{\"producer\":\"{request["agent"]}\"}}"));
        var port = FreeTcpPort();
        using var host = await server.StartServerAsync(port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        Assert.EndsWith("local web server", await http.GetStringAsync("/"));
        Assert.Equal("[\"general\"]", await http.GetStringAsync("/generaldata"));
        Assert.Equal("[\"value-of-k1\"]", await http.GetStringAsync("/cachedata?key=k1"));
        var reply = await http.PostAsync("/ProducerDiscovery", new StringContent("{\"agent\":\"a1\"}"));
        Assert.Equal("{\"producer\":\"a1\"}", await reply.Content.ReadAsStringAsync());
        await host.StopAsync();
    }

    [Fact]
    public async Task WebServerWithoutCallbacksOrBodySaysSo()
    {
        var port = FreeTcpPort();
        using var host = await new WebServer().StartServerAsync(port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        Assert.Equal("No general data functions registered.", await http.GetStringAsync("/generaldata"));
        Assert.Equal("No cache data functions registered or invalid cache key.", await http.GetStringAsync("/cachedata"));
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/ProducerDiscovery", new StringContent(""))).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.PostAsync("/ProducerDiscovery", new StringContent("{}"))).StatusCode);
        await host.StopAsync();
    }

    private static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
