using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

/// <summary>
/// The agent side reads its settings from appsettings.json beside the program (020 ApiHelper once, the
/// pumps, loggers and 017 factories on each use), so the file is written before any test runs, naming
/// the stand-ins' loopback ports; <see cref="StandIns"/> starts them there.
/// </summary>
public static class Settings
{
    public const string ApiKey = "local-test-key";
    public static readonly int SqlPort = FreePort(), EhubPort = FreePort(), PortalPort = FreePort();
    public static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dataaccess-" + Guid.NewGuid().ToString("N"))).FullName;
    public static string Portal => $"http://127.0.0.1:{PortalPort}";
    public static string Sql(int port) => $"Server=127.0.0.1,{port};Database=ScaleDb;User ID=sa;Password=x;Encrypt=False";

    [ModuleInitializer]
    public static void Write() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), new JsonObject
    {
        ["ApiKey"] = ApiKey, ["ApiBaseAddress"] = Portal, ["LoggingServerAddress"] = Portal,
        ["ConnectionStrings"] = new JsonObject { ["DefaultConnection"] = Sql(SqlPort), ["EhubConnection"] = Sql(EhubPort) },
    }.ToJsonString());

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// The SQL Server stand-in (two servers: the core and the ehub database), the portal stand-in as a
/// child process seeded with one agent whose scale sits on a socat pty pair, and the pair itself.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string AgentHash = "agent-scale";
    public readonly SqlServerStandIn.TdsServer Sql = new(Path.Combine(Settings.Dir, "core.db"), "ScaleDb");
    public readonly SqlServerStandIn.TdsServer Ehub = new(Path.Combine(Settings.Dir, "ehub.db"), "ScaleDb");
    public readonly string ScalePort = Path.Combine(Settings.Dir, "scale"), DevicePort = Path.Combine(Settings.Dir, "device");
    public readonly HttpClient Http = new() { BaseAddress = new Uri(Settings.Portal), DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", Settings.ApiKey) } };
    private readonly ConcurrentQueue<string> _portalLines = new();
    private readonly Process _portal, _socat;

    public StandIns()
    {
        Sql.Start(Settings.SqlPort);
        Ehub.Start(Settings.EhubPort);
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={ScalePort} pty,raw,echo=0,link={DevicePort}");
        var seed = Path.Combine(Settings.Dir, "seed.json");
        File.WriteAllText(seed, $$"""
            { "ApiKeys": ["{{Settings.ApiKey}}"],
              "Companies": [{ "Id": 1, "Name": "C" }], "Sites": [{ "Id": 1, "Name": "S" }],
              "Agents": [{ "Id": 1, "Hash": "{{AgentHash}}", "Name": "Scale agent", "CompanyId": 1, "SiteId": 1 }],
              "ComPorts": [{ "Id": 1, "PortName": "{{ScalePort}}", "BaudRate": 9600, "DataBits": 8, "Parity": "None", "StopBits": 1, "AgentHash": "{{AgentHash}}" }],
              "Scales": [{ "Id": 1, "Model": "M", "CompanyId": 1, "SiteId": 1, "ComPortId": 1, "AgentHash": "{{AgentHash}}" }] }
            """);
        _portal = new Process { StartInfo = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "PortalStandIn.dll"), "--urls", Settings.Portal, "--seed", seed]) { RedirectStandardOutput = true } };
        _portal.OutputDataReceived += (_, e) => { if (e.Data != null) _portalLines.Enqueue(e.Data); };
        _portal.Start();
        _portal.BeginOutputReadLine();
        if (!PortalSaid("PortalStandIn listening on", 60)) throw new TimeoutException("portal stand-in did not start");
        if (!SpinWait.SpinUntil(() => File.Exists(DevicePort), 10000)) throw new TimeoutException("socat made no pty");
    }

    /// <summary>True once the portal stand-in has printed a line holding the text.</summary>
    public bool PortalSaid(string text, int seconds = 10) => SpinWait.SpinUntil(() => _portalLines.Any(l => l.Contains(text)), seconds * 1000);

    /// <summary>A JSON answer of the portal stand-in.</summary>
    public async Task<JsonNode?> Get(string path) => JsonNode.Parse(await Http.GetStringAsync(path));

    /// <summary>The scale: writes one weight frame to the pty each second until the token is cancelled (the pumps take
    /// the first read that holds data, so one frame a read).</summary>
    public async Task Weigh(string frame, CancellationToken stop)
    {
        await using var device = new FileStream(DevicePort, FileMode.Open, FileAccess.Write);
        var bytes = System.Text.Encoding.ASCII.GetBytes(frame);
        while (!stop.IsCancellationRequested) { await device.WriteAsync(bytes); await device.FlushAsync(); await Task.Delay(1000, stop).ContinueWith(_ => { }); }
    }

    public void Dispose()
    {
        foreach (var p in new[] { _portal, _socat }) { try { p.Kill(true); p.WaitForExit(); } catch (InvalidOperationException) { } }
        Sql.Dispose();
        Ehub.Dispose();
        Http.Dispose();
    }
}

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns> { }
