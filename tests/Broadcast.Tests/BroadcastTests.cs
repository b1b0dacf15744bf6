using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using BRIBERIX.Core.Agent.Jobs.MELTEREN;
using BRIBERIX.Core.Device.Subscription;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;

/// <summary>
/// The portal stand-in on the process's portal port (PortalAddress), accepting one key; a
/// logger that runs a test's hook on each line the project logs, on the logging thread.
/// </summary>
public sealed class Portal : BaseLogger, IDisposable
{
    public const string Key = "broadcast-key";
    private readonly Server _server;
    public Action<string>? Hook;

    public Portal()
    {
        var seed = Path.Combine(Directory.CreateTempSubdirectory("broadcast-").FullName, "seed.json");
        File.WriteAllText(seed, $$"""{ "ApiKeys": ["{{Key}}"] }""");
        _server = Server.StandIn("PortalStandIn", PortalAddress.Port, "--seed", seed);
        LoggingHelper.UseAsyncDispatch = false;
        LoggingHelper.AddBaseLogger(this);
    }

    public override void LogInformation(string message) => Hook?.Invoke(message);
    public override void LogWarning(string message) => Hook?.Invoke(message);
    public void Dispose() => _server.Dispose();
}

public class BroadcastTests(Portal portal) : IClassFixture<Portal>
{
    /// <summary>
    /// Runs the job as the agent makes it on one table of a new SQL stand-in, with the 018 hub
    /// client registered under the job's agent. The hook gets each log line and the database;
    /// once a table change came, the job is stopped as the agent stops it and its Tick awaited.
    /// Returns the changes received and the stand-in's connections still open.
    /// </summary>
    private async Task<(List<JArray> Changes, int OpenConnections)> Run(string agent, string create, Action<string, SqlConnection> hook)
    {
        using var sql = new TdsServer(Path.Combine(Directory.CreateTempSubdirectory("broadcast-").FullName, "scale.sqlite"), "ScaleDb");
        var port = sql.Start();
        var connectionString = $"Server=127.0.0.1,{port};Database=ScaleDb;User ID=sa;Password=x;Encrypt=False";
        using var db = new SqlConnection(connectionString);
        db.Open();
        new SqlCommand(create, db).ExecuteNonQuery();
        var changes = new BlockingCollection<(string Agent, string Data)>();
        await using var client = new AgentSignalRClient(Portal.Key, agent);
        client.OnTableChangeReceived += (hash, data) => changes.Add((hash, data));
        await client.StartConnectionAsync();

        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ApiKey"] = Portal.Key }).Build();
        var job = new BroadcastSqlTableChangeJob(agent, settings)
        {
            JobId = 9, Name = "Broadcast weighings",
            Parameters = new() { ["connectionString"] = connectionString, ["tableName"] = "Weighings" }
        };
        portal.Hook = line => hook(line, db);
        var tick = Task.Run(job.Tick);
        Assert.True(changes.TryTake(out var first, TimeSpan.FromSeconds(70)), "no table change arrived");
        job.Dispose();
        await tick;
        portal.Hook = null;
        db.Close();
        SqlConnection.ClearAllPools();
        var open = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established);
        Assert.Equal(agent, first.Agent);
        return ([JArray.Parse(first.Data), .. changes.Select(c => JArray.Parse(c.Data))], open);
    }

    [Fact]
    public async Task RowInsertedAfterTheBaseline_IsSentToTheHubClientsOfTheAgent()
    {
        var baselines = 0;
        var (changes, open) = await Run("agent-o1", """
            CREATE TABLE Weighings (Id INT IDENTITY(1,1) PRIMARY KEY, Truck NVARCHAR(20), Weight DECIMAL(10,2));
            INSERT INTO Weighings (Truck, Weight) VALUES ('T-1', 1200.50)
            """, (line, db) =>
            {
                // The last baseline is built just before the first poll.
                if (line.StartsWith("Built initial row hashes") && ++baselines == 2)
                    new SqlCommand("INSERT INTO Weighings (Truck, Weight) VALUES ('T-9', 980.25)", db).ExecuteNonQuery();
            });

        var row = Assert.Single(Assert.Single(changes));
        Assert.Equal((2, "T-9", 980.25m), ((int)row["Id"]!, (string)row["Truck"]!, (decimal)row["Weight"]!));
        Assert.Equal(0, open);
    }

    [Fact]
    public async Task TableWithoutIdentity_SendsNothingOnItsFirstPoll_ThenAllRowsWhenTheCountChanges()
    {
        var polls = 0;
        var (changes, _) = await Run("agent-o2", """
            CREATE TABLE Weighings (Ticket NVARCHAR(10), Weight DECIMAL(10,2));
            INSERT INTO Weighings VALUES ('A-1', 1200.50)
            """, (line, db) =>
            {
                // Each poll logs this warning before it counts the rows.
                if (line.StartsWith("No identity column found") && ++polls == 2)
                    new SqlCommand("INSERT INTO Weighings VALUES ('A-2', 980.25)", db).ExecuteNonQuery();
            });

        Assert.Equal(["A-1", "A-2"], Assert.Single(changes).Select(r => (string)r["Ticket"]!).Order());
    }
}
