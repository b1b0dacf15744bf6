using System.Diagnostics;
using BRIBERIX.Core.Agent.Jobs.Devices;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.JobFragments;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

namespace Runtime.Tests;

/// <summary>
/// Log lines of this test process; portal posts fail (no portal configured) and are only logged.
/// </summary>
public static class Log
{
    public static readonly LogRecorder Recorder = Start();
    public static readonly IConfigurationRoot Configuration = new ConfigurationBuilder().Build();

    private static LogRecorder Start()
    {
        var recorder = new LogRecorder();
        LoggingHelper.UseAsyncDispatch = false;
        LoggingHelper.AddBaseLogger(recorder);
        return recorder;
    }
}

/// <summary>
/// A pty made by socat whose other end is the given socat address; the link is the port name.
/// </summary>
public sealed class SerialStandIn : IDisposable
{
    private readonly Process _socat;
    public string Port { get; }

    public SerialStandIn(string port, string other, bool oneWay = false)
    {
        Port = port;
        _socat = Process.Start(new ProcessStartInfo("socat", $"{(oneWay ? "-u " : "")}pty,rawer,link={port} {other}"))!;
        for (var i = 0; i < 100 && !File.Exists(port); i++) Thread.Sleep(50);
        Assert.True(File.Exists(port), "socat made no pty");
    }

    /// <summary>socat address running the TransCore E4 stand-in script with the given options.</summary>
    public static string E4(string options, [System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        var script = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../stubs/TransCoreE4/transcore_e4.py"));
        return $"EXEC:\"python3 -u {script} {options}\"";
    }

    public void Dispose()
    {
        if (!_socat.HasExited) _socat.Kill();
        _socat.WaitForExit();
        File.Delete(Port);
        if (Path.GetFileName(Path.GetDirectoryName(Port))!.StartsWith("h2-")) Directory.Delete(Path.GetDirectoryName(Port)!, true);
    }
}

public class DeviceJobTests
{
    private static Dictionary<string, string> PortParameters(string port) => new()
    {
        ["portName"] = port, ["baudRate"] = "9600", ["parity"] = "None", ["dataBits"] = "8", ["stopBits"] = "One"
    };

    private static string TempPort() => Path.Combine(Directory.CreateTempSubdirectory("h2-").FullName, "tty");

    private static async Task<string> Diagnose(string options)
    {
        using var reader = new SerialStandIn(TempPort(), SerialStandIn.E4(options));
        var job = new DiagnoseTransCoreDeviceJob("agent-h2", Log.Configuration) { Parameters = PortParameters(reader.Port) };
        await job.Tick();
        return Log.Recorder.Lines.Last(l => l.StartsWith("Diagnostic result:"));
    }

    [Fact]
    public async Task DiagnoseTransCoreDevice_HealthyReaderIsGood_WrongFrequencyIsBad()
    {
        Assert.Equal("Diagnostic result: Device is functioning correctly (GOOD)", await Diagnose("--freq 912"));
        Assert.Equal("Diagnostic result: Device failed diagnostics (BAD)", await Diagnose("--freq 905"));
    }

    [Fact]
    public async Task ManualCommandTest_WritesItsCommandAtItsInterval()
    {
        var port = TempPort();
        var output = Path.Combine(Path.GetDirectoryName(port)!, "written");
        using var device = new SerialStandIn(port, $"CREATE:{output}", oneWay: true);
        var job = new ManualCommandTestJob("agent-h2", Log.Configuration) { Parameters = PortParameters(device.Port) };
        job.Parameters["command"] = "#527";
        job.Parameters["interval"] = "200";
        var tick = job.Tick();
        await Task.Delay(1100);
        job.ShouldStop = true;
        await tick;
        await Task.Delay(200);
        var commands = File.ReadAllText(output).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        Assert.All(commands, c => Assert.Equal("#527", c));
        Assert.InRange(commands.Length, 3, 8);
    }

    /// <summary>
    /// Runs the job in a child process with /sys/class hidden, so GetPortNames scans /dev, where
    /// the stand-in's pty is linked as /dev/ttyUSB….
    /// </summary>
    private static string RunInChild(string jobName, string port)
    {
        using var reader = new SerialStandIn(port, SerialStandIn.E4("--no-signon"));
        var child = Process.Start(new ProcessStartInfo("unshare",
            $"-m sh -c \"mount -t tmpfs none /sys/class && exec dotnet {typeof(Program).Assembly.Location} {jobName}\"")
            { RedirectStandardOutput = true })!;
        var output = child.StandardOutput.ReadToEnd();
        child.WaitForExit();
        return output;
    }

    [Fact]
    public void ListDeviceComPorts_ListsThePty()
    {
        var port = $"/dev/ttyUSBh2l{Environment.ProcessId}";
        Assert.Contains($"COM Port: {port}", RunInChild(nameof(ListDeviceComPortsJob), port));
    }

    [Fact]
    public void SwarmDeviceDiagnostics_RunsWithoutATickOfItsOwn()
    {
        // No swarm configured: the default Tick takes the traditional path over the local ports;
        // a port not named COM* fails each test as an unsupported device type.
        var port = $"/dev/ttyUSBh2s{Environment.ProcessId}";
        var output = RunInChild(nameof(SwarmDeviceDiagnosticsJob), port);
        Assert.Contains("Executing traditional device diagnostics (no swarm)", output);
        Assert.Contains($"Device diagnostics completed for {port}: BAD", output);
    }
}

public class ExampleJobTests
{
    [Fact]
    public async Task ExampleDataProcessingSharding_WritesResultAndMetricsToItsCache()
    {
        var cache = new MemoryCacheService();
        var job = new ExampleDataProcessingShardingJob("agent-h2", Log.Configuration, cache)
        {
            JobId = 7, Parameters = new() { ["batch_size"] = "300", ["data_source"] = "unit-test" }
        };
        await job.Tick();
        Assert.Equal(300, cache.Get<AggregatedResult>("processing_result_7").TotalItems);
        var metrics = cache.Get<ProcessingMetrics>("processing_metrics_7");
        Assert.Equal((300, false, 0), (metrics.TotalItems, metrics.IsSharded, metrics.FragmentCount));
    }

    [Fact]
    public async Task ExampleSwarmScaleReading_FindsNoScalesWithoutComPorts()
    {
        var cache = new MemoryCacheService();
        var job = new ExampleSwarmScaleReadingJob("agent-h2", Log.Configuration, cache)
        {
            JobId = 8, Parameters = new() { ["reading_interval_seconds"] = "1", ["max_weight_alert"] = "100" }
        };
        await job.Tick();
        Assert.Equal(1, job.RunCount);
        Assert.Null(cache.Get<object>("scale_summary_8"));
    }
}

/// <summary>
/// A fragment doing the given work on the shared data; null from the work is a failure.
/// </summary>
public class Step(string id, Func<FragmentContext, Dictionary<string, object>?> work) : BaseFragmentCommand
{
    public override string FragmentId => id;
    public override FragmentType Type => FragmentType.DataProcessing;
    public override Task<bool> CanExecuteAsync(FragmentContext context) => Task.FromResult(true);

    public override Task<FragmentResult> ExecuteAsync(FragmentContext context)
    {
        var output = work(context);
        return Task.FromResult(output == null ? FragmentResult.CreateFailure(id, "step failed") : FragmentResult.CreateSuccess(id, output));
    }
}

/// <summary>
/// A sharding job whose fragments form a chain: each needs all the ones before it.
/// </summary>
public class ChainJob(params Step[] steps) : BaseJobSharding("agent-h2", Log.Configuration, new MemoryCacheService())
{
    public ShardExecutionResult? Result { get; private set; }
    public int TraditionalRuns { get; private set; }
    public int FragmentCount => Fragments.Count;

    protected override void RegisterDefaultFragments()
    {
        foreach (var step in steps) AddFragment(step);
    }

    protected override FragmentContext CreateFragmentContext()
    {
        var context = base.CreateFragmentContext();
        foreach (var step in steps.SkipLast(1)) context.Dependencies.AddRequired(step.FragmentId);
        return context;
    }

    protected override async Task<ShardExecutionResult> ExecuteShardsAsync() => Result = await base.ExecuteShardsAsync();

    protected override Task ExecuteTraditionalJobAsync()
    {
        TraditionalRuns++;
        return Task.CompletedTask;
    }
}

public class ShardingTests
{
    [Fact]
    public async Task FragmentChain_RunsInDependencyOrderPassingOutputAsSharedData()
    {
        var job = new ChainJob(
            new Step("collect", c => new() { ["count"] = 21 }),
            new Step("double", c => new() { ["total"] = c.GetSharedData<int>("count") * 2 }),
            new Step("report", c => new() { ["report"] = $"total {c.GetSharedData<int>("total")}" }));
        job.JobId = 5;
        await job.Tick();
        Assert.True(job.Result!.AllFragmentsSucceeded);
        Assert.Equal("total 42", job.Result.GetFragmentResult("report")!.OutputData["report"]);
        Assert.Equal(0, job.TraditionalRuns);
    }

    [Fact]
    public async Task FailingFragment_StopsItsDependents_AndTheJobFallsBackToTraditional()
    {
        var ran = new List<string>();
        var job = new ChainJob(
            new Step("collect", c => { ran.Add("collect"); return null; }),
            new Step("report", c => { ran.Add("report"); return new(); }));
        await job.Tick();
        Assert.Equal(["collect"], ran);
        Assert.StartsWith("Dependencies not satisfied. Missing: collect", job.Result!.GetFragmentResult("report")!.ErrorMessage);
        Assert.Equal(1, job.TraditionalRuns);
    }

    [Fact]
    public async Task InitializeSharding_OnEveryTick_RegistersFragmentsOnce()
    {
        var runs = 0;
        var job = new ChainJob(new Step("only", c => { runs++; return new(); }));
        await job.Tick();
        await job.Tick();
        Assert.Equal((1, 2, 2), (job.FragmentCount, runs, job.RunCount));
    }

    [Fact]
    public async Task JobParameters_ReachFragmentsTypedAsTheyAreRead()
    {
        object? seen = null;
        var job = new ChainJob(new Step("read", c =>
        {
            seen = (c.GetSharedData<int>("tcp_port", 80), c.GetSharedData<bool>("enabled", true), c.GetSharedData<string>("host"), c.JobName, c.CacheService != null);
            return new();
        })) { Name = "typed", Parameters = new() { ["tcp_port"] = "8080", ["enabled"] = "false", ["host"] = "127.0.0.1" } };
        await job.Tick();
        Assert.Equal((8080, false, "127.0.0.1", "typed", true), seen);
    }
}
