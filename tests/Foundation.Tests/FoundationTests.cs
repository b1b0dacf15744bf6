using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BRIBERIX.Core.Agent.WebServer;
using BRIBERIX.Core.Helper.Configuration;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Network.Udp;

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

    /// <summary>
    /// The client broadcasts on every interface, so sender and receiver run in two network
    /// namespaces joined by a veth pair that this test makes and removes.
    /// </summary>
    [Fact]
    public void UdpBroadcastReachesTheListenerOnTheOtherEnd()
    {
        var id = Environment.ProcessId;
        string nsA = $"bfA{id}", nsB = $"bfB{id}", peer = $"{Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet"} {typeof(UdpPeer).Assembly.Location}";
        try
        {
            Run($"ip netns add {nsA}", $"ip netns add {nsB}", $"ip link add bfa{id} type veth peer name bfb{id}",
                $"ip link set bfa{id} netns {nsA}", $"ip link set bfb{id} netns {nsB}",
                $"ip -n {nsA} addr add 10.213.0.1/24 dev bfa{id}", $"ip -n {nsB} addr add 10.213.0.2/24 dev bfb{id}",
                $"ip -n {nsA} link set bfa{id} up", $"ip -n {nsB} link set bfb{id} up");
            using var receiver = Start($"ip netns exec {nsB} {peer} udp-receive 45454");
            Assert.Equal("listening", receiver.StandardOutput.ReadLine());
            Run($"ip netns exec {nsA} {peer} udp-send 45454 hello-{id}");
            Assert.True(receiver.WaitForExit(20000));
            Assert.Equal($"hello-{id}", receiver.StandardOutput.ReadLine());
        }
        finally
        {
            foreach (var ns in new[] { nsA, nsB }) Start($"ip netns del {ns}").WaitForExit();
        }
    }

    private static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static Process Start(string commandLine)
    {
        var parts = commandLine.Split(' ');
        return Process.Start(new ProcessStartInfo(parts[0], parts[1..]) { RedirectStandardOutput = true })!;
    }

    private static void Run(params string[] commandLines)
    {
        foreach (var commandLine in commandLines)
        {
            using var process = Start(commandLine);
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, commandLine);
        }
    }
}

/// <summary>
/// Console mode of this assembly for the UDP test: "udp-receive port" prints "listening", then the
/// first message received; "udp-send port text" sends the text once.
/// </summary>
public static class UdpPeer
{
    public static int Main(string[] args)
    {
        var client = new BRIBERIXUdpClient(int.Parse(args[1]));
        if (args[0] == "udp-send")
        {
            client.SendMessage(args[2]);
            return 0;
        }
        var received = new TaskCompletionSource<string>();
        client.OnMessageReceived += message => received.TrySetResult(message);
        client.StartListening();
        Console.WriteLine("listening");
        if (!received.Task.Wait(20000)) return 1;
        Console.WriteLine(received.Task.Result);
        return 0;
    }
}
