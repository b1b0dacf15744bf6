using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Cache.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// 016's SQL Server side on the SQL Server stand-in, each test on a database of its own: sequence
/// blocks (SqlTicketRepository + SequenceNumberManager) and Sql/ online mode.
/// </summary>
public class SqlCacheTests
{
    static (SqlServerStandIn.TdsServer Server, string Connection) Database()
    {
        var server = new SqlServerStandIn.TdsServer(Path.Combine(Settings.Dir, Guid.NewGuid().ToString("N") + ".db"), "ScaleDb");
        return (server, Settings.Sql(server.Start()));
    }

    static void Run(string connection, string sql)
    {
        using var c = new SqlConnection(connection);
        c.Open();
        new SqlCommand(sql, c).ExecuteNonQuery();
    }

    [Fact]
    public void SequenceNumberManager_HandsOutEachNumberOnce()
    {
        var (server, connection) = Database();
        using var _ = server;
        // The site's ticket table holds the last number issued before blocks were used.
        Run(connection, "CREATE TABLE scalecom (seqnum NVARCHAR(20)); INSERT INTO scalecom VALUES ('500')");
        var manager = new SequenceNumberManager(new SqlTicketRepository(connection), Guid.NewGuid().ToString("N"));
        var numbers = Enumerable.Range(0, 101).Select(_ => manager.GetNextSequenceNumber()).ToList();
        Assert.Equal(Enumerable.Range(501, 101), numbers);
        Assert.Equal(602, manager.GetBlock().Start);
        var other = new SequenceNumberManager(new SqlTicketRepository(connection), Guid.NewGuid().ToString("N"));
        Assert.Equal(701, other.GiveAwayASequenceNumber());
        // Agents asking at the same moment still get blocks that follow one another.
        var repository = new SqlTicketRepository(connection);
        var starts = new System.Collections.Concurrent.ConcurrentBag<int>();
        Task.WaitAll(Enumerable.Range(0, 16).Select(agent => Task.Factory.StartNew(() =>
        {
            for (var i = 0; i < 30; i++) starts.Add(repository.RequestSequenceBlock($"agent-{agent}").Start);
        }, TaskCreationOptions.LongRunning)).ToArray());
        Assert.Equal(Enumerable.Range(0, 480).Select(i => 801 + 100 * i), starts.Order());
    }

    [Fact]
    public async Task BidirectionalSync_KeepsTheRowsOfBothSides()
    {
        var (server, connection) = Database();
        using var _ = server;
        Run(connection, "CREATE TABLE Tickets (Truck NVARCHAR(20), Net INT); INSERT INTO Tickets (Truck, Net) VALUES ('T1', 1200), ('T2', 900)");
        using var local = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(Settings.Dir, Guid.NewGuid().ToString("N") + ".db")}");
        local.Open();
        new Microsoft.Data.Sqlite.SqliteCommand("CREATE TABLE Tickets (Truck TEXT, Net INTEGER); INSERT INTO Tickets VALUES ('T1', 1200), ('T3', 700)", local).ExecuteNonQuery();

        var result = await new DataSynchronizer(connection, local.ConnectionString).SynchronizeAsync(["Tickets"], SyncDirection.Bidirectional);
        Assert.True(result.TableResults["Tickets"].IsSuccess);
        using var online = new SqlConnection(connection);
        online.Open();
        foreach (System.Data.Common.DbConnection side in new System.Data.Common.DbConnection[] { online, local })
        {
            var select = side.CreateCommand();
            select.CommandText = "SELECT Truck, Net FROM Tickets ORDER BY Truck";
            using var reader = select.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read()) rows.Add($"{reader.GetValue(0)}:{reader.GetValue(1)}");
            Assert.Equal(["T1:1200", "T2:900", "T3:700"], rows);
        }
    }

    [Fact]
    public async Task OnlineConnection_CopiesAndCachesServerTables()
    {
        var (server, connection) = Database();
        using var _ = server;
        var local = Path.Combine(Settings.Dir, Guid.NewGuid().ToString("N") + ".db");
        var factory = new OfflineCapableConnectionFactory(connection, local);
        using (var online = factory.CreateConnection())
        {
            Assert.False(online.IsOfflineMode);
            await online.OpenAsync();
            var command = online.CreateCommand();
            command.CommandText = "CREATE TABLE Tickets (Id INT IDENTITY(1,1) PRIMARY KEY, Truck NVARCHAR(20), Net INT); INSERT INTO Tickets (Truck, Net) VALUES ('T1', 1200), ('T2', 900)";
            await command.ExecuteNonQueryAsync();
        }
        await factory.InitializeOfflineDatabaseAsync(["Tickets"]);
        Run(connection, "INSERT INTO Tickets (Truck, Net) VALUES ('T3', 700)");
        var sync = await factory.SynchronizeAsync(["Tickets"], bidirectional: false);
        Assert.Equal(3, sync!.TableResults["Tickets"].RecordsProcessed);
        // A download the copy can't take (it has no Axle column) leaves the copy's rows as they were.
        Run(connection, "ALTER TABLE Tickets ADD Axle INT");
        Assert.False((await factory.SynchronizeAsync(["Tickets"], bidirectional: false))!.TableResults["Tickets"].IsSuccess);
        // With the server out of reach, a ticket goes into the copy, which numbers it on from the copied rows.
        using (var offline = new OfflineCapableConnectionFactory(Settings.Sql(Settings.FreePort()), local).CreateConnection(1))
        {
            await offline.OpenAsync();
            var insert = offline.CreateCommand();
            insert.CommandText = "INSERT INTO Tickets (Truck, Net) VALUES ('T4', 500); SELECT Id FROM Tickets WHERE Truck = 'T4'";
            Assert.Equal(4L, await insert.ExecuteScalarAsync());
        }
        // Initializing the copy with the server out of reach fails instead of reporting it done.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new OfflineCapableConnectionFactory(Settings.Sql(Settings.FreePort()), local).InitializeOfflineDatabaseAsync(["Tickets"]));

        using var cache = new CacheManager(connection, Path.Combine(Settings.Dir, Guid.NewGuid().ToString("N") + ".db"), NullLogger<CacheManager>.Instance,
            new CacheConfigurationBuilder().AddTables("Tickets").PreferCacheWhenOnline().Build());
        Assert.True(SpinWait.SpinUntil(() => cache.GetCacheStatusAsync("Tickets").Result.RecordCount == 3, 10000));
        using var reader = factory.CreateConnection();
        Assert.Equal(1200L, await reader.ExecuteScalarWithCacheAsync<long>("SELECT Net FROM Tickets WHERE Truck = @truck", "Tickets", cache, new SqlParameter("@truck", "T1")));
    }
}
