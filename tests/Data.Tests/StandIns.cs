using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

/// <summary>
/// Starts a program on loopback and waits for the line that names its address; Dispose kills it.
/// </summary>
public sealed class Server : IDisposable
{
    private readonly Process _process;
    public string Address { get; }

    public Server(string file, string ready, params string[] args)
    {
        var found = new TaskCompletionSource<string>();
        _process = new Process { StartInfo = new ProcessStartInfo(file, args) { RedirectStandardOutput = true } };
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains(ready) == true) found.TrySetResult(e.Data.Split(ready)[1].Trim()); };
        _process.Start();
        _process.BeginOutputReadLine();
        if (!found.Task.Wait(TimeSpan.FromSeconds(60))) { Dispose(); throw new TimeoutException($"{file} did not start"); }
        Address = found.Task.Result;
    }

    /// <summary>
    /// A .NET stand-in built beside the tests, on a free loopback port, or on the given one (then
    /// ready once it accepts a connection, since it may log no "Now listening" line).
    /// </summary>
    public static Server StandIn(string name, int port = 0, params string[] args)
    {
        string[] all = [Path.Combine(AppContext.BaseDirectory, name + ".dll"), "--urls", $"http://127.0.0.1:{port}", .. args];
        if (port == 0) return new("dotnet", "Now listening on: ", all);
        var server = new Server(new Process { StartInfo = new ProcessStartInfo("dotnet", all) }, $"http://127.0.0.1:{port}");
        for (var tries = 0; ; tries++)
            try { using var client = new TcpClient("127.0.0.1", port); return server; }
            catch (SocketException) when (tries < 600) { Thread.Sleep(100); }
    }

    private Server(Process process, string address)
    {
        (_process, Address) = (process, address);
        _process.Start();
    }

    /// <summary>Azurite's blob service on a free loopback port, keeping its data in the given folder.</summary>
    public static Server Azurite(string location, int port = 0) =>
        new(Environment.GetEnvironmentVariable("AZURITE_BLOB") ?? "azurite-blob", "successfully listens on ",
            "--blobHost", "127.0.0.1", "--blobPort", port.ToString(), "--location", location, "--silent", "--skipApiVersionCheck");

    /// <summary>Azurite's documented development account, as an account-key connection string.</summary>
    public static string AzuriteConnection(string address) =>
        "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;"
            + $"BlobEndpoint={address}/devstoreaccount1;";

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose() { try { _process.Kill(true); _process.WaitForExit(); } catch (InvalidOperationException) { } }
}

/// <summary>
/// The portal's address is read once per process (020 ApiHelper, setting BRIBERIX_ApiBaseAddress),
/// so it is fixed here, before any test runs, on a free port; the portal fixture starts the
/// stand-in there.
/// </summary>
public static class PortalAddress
{
    public static readonly int Port = Server.FreePort();

    [ModuleInitializer]
    public static void Set() => Environment.SetEnvironmentVariable("BRIBERIX_ApiBaseAddress", $"http://127.0.0.1:{Port}");
}
