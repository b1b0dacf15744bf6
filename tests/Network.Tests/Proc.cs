using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// A program built beside the tests, run as `[ip netns exec NS] dotnet NAME.dll …` with its output
/// kept; Dispose kills it.
/// </summary>
public sealed class Proc : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public Proc(string? ns, string dll, Dictionary<string, string> environment, params string[] args)
    {
        var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
        var start = new ProcessStartInfo(ns == null ? dotnet : "ip") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        var prefix = ns == null ? [] : new[] { "netns", "exec", ns, dotnet };
        foreach (var arg in prefix.Append(Path.Combine(AppContext.BaseDirectory, dll)).Concat(args)) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>The output lines that hold every part.</summary>
    public List<string> Lines(params string[] parts) => Output.Split('\n').Where(l => parts.All(l.Contains)).ToList();

    public bool WaitFor(params string[] parts) => SpinWait.SpinUntil(() => Lines(parts).Count > 0, 60000);

    public int ExitCode => _process.ExitCode;

    public string WaitForExit()
    {
        if (!_process.WaitForExit(90000)) _process.Kill(true);
        _process.WaitForExit();
        return Output;
    }

    /// <summary>A loopback TCP port that is free now.</summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Waits until something listens on the loopback port.</summary>
    public static void WaitForPort(int port)
    {
        for (var i = 0; i < 300; i++, Thread.Sleep(100))
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; } catch (SocketException) { }
        }
        throw new TimeoutException($"nothing listens on {port}");
    }

    public void Dispose() { try { _process.Kill(true); _process.WaitForExit(); } catch (InvalidOperationException) { } }
}
