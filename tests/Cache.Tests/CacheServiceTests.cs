using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BRIBERIX.Core.Cache;
using BRIBERIX.Core.Cache.Sql;

public record Order(string Name, int Qty);

public class CacheServiceTests
{
    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cache-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Set, Get, Get from a new instance (reopen), expiry, Invalidate and GetCachedQueries as callers use them.</summary>
    static void Exercise(ICacheService cache, Func<ICacheService>? reopen)
    {
        cache.Set("order-1", new Order("A", 3), TimeSpan.FromMinutes(5));
        cache.Set("short", "soon gone", TimeSpan.FromMilliseconds(300));
        Assert.Equal(new Order("A", 3), cache.Get<Order>("order-1"));
        Assert.Equal("soon gone", cache.Get<string>("short"));
        Assert.Contains("order-1", cache.GetCachedQueries());

        var again = reopen?.Invoke() ?? cache;
        Assert.Equal(new Order("A", 3), again.Get<Order>("order-1"));
        Thread.Sleep(600);
        Assert.Null(again.Get<string>("short"));

        again.Invalidate("order-1");
        // FileCacheService deletes in the background, so the miss may take a moment.
        Assert.True(SpinWait.SpinUntil(() => again.Get<Order>("order-1") == null && !again.GetCachedQueries().Contains("order-1"), 3000));
    }

    [Fact]
    public void FileCacheService_PersistsAcrossInstances()
    {
        var dir = TempDir();
        using var cache = new FileCacheService(dir);
        FileCacheService? reopened = null;
        Exercise(cache, () => reopened = new FileCacheService(dir));
        reopened?.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MemoryCacheService_Works() => Exercise(new MemoryCacheService(), null);

    [Fact]
    public void SqliteCacheService_PersistsAcrossInstances()
    {
        var path = Path.Combine(TempDir(), "cache.db");
        Exercise(new SqliteCacheService(path), () => new SqliteCacheService(path));
    }

    [Fact]
    public void RedisCacheService_PersistsAcrossInstances()
    {
        var port = FreePort();
        var psi = new ProcessStartInfo("redis-server") { RedirectStandardOutput = true };
        foreach (var a in new[] { "--port", port.ToString(), "--save", "", "--bind", "127.0.0.1" }) psi.ArgumentList.Add(a);
        using var redis = Process.Start(psi)!;
        try
        {
            Assert.True(SpinWait.SpinUntil(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch { return false; } }, 10000));
            var conn = $"127.0.0.1:{port}";
            using var cache = new RedisCacheService(conn);
            RedisCacheService? reopened = null;
            Exercise(cache, () => reopened = new RedisCacheService(conn));
            reopened?.Dispose();
        }
        finally { redis.Kill(); redis.WaitForExit(); }
    }

    [Fact]
    public async Task OfflineConnection_FallsBackToSqliteAndRunsTranslatedTSql()
    {
        var path = Path.Combine(TempDir(), "offline.db");
        // Nothing listens on this loopback port, so the server probe fails and the factory's connection goes offline.
        var factory = new OfflineCapableConnectionFactory($"Server=tcp:127.0.0.1,{FreePort()};Database=Scale;User Id=u;Password=p;TrustServerCertificate=True", path);
        using var connection = factory.CreateConnection(connectivityTimeoutSeconds: 1);
        await connection.OpenAsync();
        Assert.True(connection.IsOfflineMode);

        var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE [dbo].[Users] (Id INT PRIMARY KEY, Name NVARCHAR(100), Active INT, CreatedDate DATETIME2)";
        await command.ExecuteNonQueryAsync();
        foreach (var (id, name) in new[] { (1, "Ann"), (2, (string?)null) })
        {
            command = connection.CreateCommand();
            command.CommandText = "INSERT INTO dbo.Users (Id, Name, Active, CreatedDate) VALUES (@id, @name, 1, GETDATE())";
            var p1 = command.CreateParameter(); p1.ParameterName = "@id"; p1.Value = id; command.Parameters.Add(p1);
            var p2 = command.CreateParameter(); p2.ParameterName = "@name"; p2.Value = (object?)name ?? DBNull.Value; command.Parameters.Add(p2);
            await command.ExecuteNonQueryAsync();
        }

        command = connection.CreateCommand();
        command.CommandText = "SELECT TOP 1 ISNULL([Name], 'none') FROM [dbo].[Users] WHERE Active = 1 ORDER BY Id DESC";
        Assert.Equal("none", await command.ExecuteScalarAsync());
        command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Users WHERE LEN(Name) = 3";
        Assert.Equal(1L, await command.ExecuteScalarAsync());
    }
}
