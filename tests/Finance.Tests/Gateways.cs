using System.Diagnostics;
using BRIBERIX.Core.Finance;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;

/// <summary>
/// The payment gateway stand-in on a free loopback port, and the settings that point the
/// factory's three providers at it. Also keeps every log line the project writes.
/// </summary>
public sealed class Gateways : IDisposable
{
    public static readonly LogRecorder Log = new();
    private readonly Process _process;
    public string Url { get; }

    static Gateways()
    {
        LoggingHelper.UseAsyncDispatch = false;
        LoggingHelper.AddBaseLogger(Log);
    }

    public Gateways()
    {
        var listening = new TaskCompletionSource<string>();
        _process = new Process { StartInfo = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "PaymentGatewaysStandIn.dll"), "--urls", "http://127.0.0.1:0",
            "--PayJunction:User=pj-user", "--PayJunction:Pass=pj-pass", "--PayJunction:AppKey=pj-app", "--Fiserv:User=fs-user", "--Fiserv:Pass=fs-pass",
            "--Fiserv:Merchid=800000000001", "--Fiserv:AuthKey=fs-auth", "--Fiserv:Hsn=C032UQ0001", "--Stripe:SecretKey=sk_test_standin",
            "--PayJunction:SmartTerminals=ST-1:Lane 1", "--Stripe:Readers=tmr_1:Lane 1"]) { RedirectStandardOutput = true } };
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on: ") == true) listening.TrySetResult(e.Data.Split("on: ")[1].Trim()); };
        _process.Start();
        _process.BeginOutputReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("gateway stand-in did not start");
        Url = listening.Task.Result;
    }

    /// <summary>The factory's keys for the stand-in, with any given key replaced.</summary>
    public IConfigurationRoot Settings(params (string Key, string Value)[] changes)
    {
        var settings = new Dictionary<string, string?>
        {
            ["PayJunction:Account:Url"] = Url + "/payjunction",
            ["PayJunction:Account:User"] = "pj-user",
            ["PayJunction:Account:Pass"] = "pj-pass",
            ["PayJunction:Application:ApplicationKeyValue"] = "pj-app",
            ["Fiserv:Account:GatewayURL"] = Url + "/cardconnect/rest",
            ["Fiserv:Account:TerminalURL"] = Url + "/terminal/api",
            ["Fiserv:Account:User"] = "fs-user",
            ["Fiserv:Account:Pass"] = "fs-pass",
            ["Fiserv:Account:Merchid"] = "800000000001",
            ["Fiserv:Account:AuthKey"] = "fs-auth",
            ["Fiserv:Account:Hsn"] = "C032UQ0001",
            ["Stripe:SecretKey"] = "sk_test_standin",
            ["Stripe:ApiBase"] = Url + "/stripe"
        };
        foreach (var (key, value) in changes) settings[key] = value;
        return new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
    }

    public BRIBERIXPaymentService Service(params (string Key, string Value)[] changes) => new(new BRIBERIXPaymentProviderFactory(Settings(changes)));

    public static PaymentRequest Card(decimal amount, string? invoice = null, string number = "4111111111111111") => new()
    {
        Amount = amount, CardNumber = number, ExpiryMonth = "12", ExpiryYear = "2030", SecurityCode = "123", InvoiceNumber = invoice, Postal = "30301"
    };

    public void Dispose() => _process.Kill(true);
}

/// <summary>
/// Keeps every log line the project writes.
/// </summary>
public class LogRecorder : BaseLogger
{
    public System.Collections.Concurrent.ConcurrentQueue<string> Lines { get; } = new();
    public override void LogInformation(string message) => Lines.Enqueue(message);
    public override void LogWarning(string message) => Lines.Enqueue(message);
    public override void LogError(string message) => Lines.Enqueue(message);
}
