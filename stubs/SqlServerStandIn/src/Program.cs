// Stands in for Microsoft SQL Server: the program that runs the TDS stand-in (TdsServer) on
// 127.0.0.1 over one SQLite file. Usage: SqlServerStandIn --port N --db file.sqlite [--name Db]
namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        string Arg(string key, string? fallback) { var i = Array.IndexOf(args, key); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback ?? throw new ArgumentException($"{key} is required"); }
        using var server = new TdsServer(Arg("--db", null), args.Contains("--name") ? Arg("--name", null) : null);
        var port = server.Start(int.Parse(Arg("--port", "1433")));
        Console.WriteLine($"listening on 127.0.0.1:{port}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
    }
}
