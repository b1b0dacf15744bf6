using BRIBERIX.Core.Agent.Jobs.Devices;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

/// <summary>
/// Child-process entry: "dotnet Runtime.Tests.dll &lt;job&gt;" ticks one device job once and prints its
/// log. The tests start it under "unshare -m" with /sys/class hidden, so SerialPort.GetPortNames
/// falls back to scanning /dev and sees the stand-in's pty link.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        LoggingHelper.UseAsyncDispatch = false;
        LoggingHelper.AddBaseLogger(new LogRecorder(echo: true));
        var configuration = new ConfigurationBuilder().Build();
        IAgentJob job = args[0] == nameof(ListDeviceComPortsJob)
            ? new ListDeviceComPortsJob("agent-h2-child", configuration)
            : new SwarmDeviceDiagnosticsJob("agent-h2-child", configuration);
        await job.Tick();
    }
}

/// <summary>
/// Keeps every log line the project writes, and echoes it to stdout in the child process.
/// </summary>
public class LogRecorder(bool echo = false) : BaseLogger
{
    public System.Collections.Concurrent.ConcurrentQueue<string> Lines { get; } = new();

    public override void LogInformation(string message) => Add(message);
    public override void LogWarning(string message) => Add(message);
    public override void LogError(string message) => Add(message);

    private void Add(string message)
    {
        Lines.Enqueue(message);
        if (echo) Console.WriteLine(message);
    }
}
