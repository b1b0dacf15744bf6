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

        using var cache = new CacheManager(connection, Path.Combine(Settings.Dir, Guid.NewGuid().ToString("N") + ".db"), NullLogger<CacheManager>.Instance,
            new CacheConfigurationBuilder().AddTables("Tickets").PreferCacheWhenOnline().Build());
        Assert.True(SpinWait.SpinUntil(() => cache.GetCacheStatusAsync("Tickets").Result.RecordCount == 3, 10000));
        using var reader = factory.CreateConnection();
        Assert.Equal(1200L, await reader.ExecuteScalarWithCacheAsync<long>("SELECT Net FROM Tickets WHERE Truck = @truck", "Tickets", cache, new SqlParameter("@truck", "T1")));
    }
}
