using Microsoft.Extensions.Configuration;
using BRIBERIX.Core.Azure;
using BRIBERIX.Core.Blockchain;
using BRIBERIX.Core.Models.Blockchain;

/// <summary>
/// The portal stand-in on the port the process was given (PortalAddress); Restart stops it and
/// starts it again there with its state emptied.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    public Server Server { get; private set; } = Server.StandIn("PortalStandIn", PortalAddress.Port);

    public void Stop() => Server.Dispose();
    public void Start() => Server = Server.StandIn("PortalStandIn", PortalAddress.Port);
    public void Dispose() => Server.Dispose();
}

[CollectionDefinition("Portal")]
public class PortalCollection : ICollectionFixture<PortalFixture> { }

public static class Chain
{
    public static ScaleData Reading(string scale, decimal weight) =>
        new() { ScaleId = scale, TruckId = "T-7", Weight = weight, CompanyId = "1", SiteId = "1", MeasurementTime = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc) };

    /// <summary>Two blocks made through ScaleBlockchain, then verified and read back by hash and by date.</summary>
    public static async Task CreateVerifyAndRead(ScaleBlockchain chain, string scale)
    {
        var from = DateTime.UtcNow.AddMinutes(-1);
        var first = await chain.CreateBlock(Reading(scale, 1200.5m));
        var second = await chain.CreateBlock(Reading(scale, 980m));

        Assert.True((await chain.VerifyChain()).isValid);
        Assert.Equal(980m, (await chain.GetScaleData(second)).Weight);
        var inRange = (await chain.GetBlocksByDateRange(from, DateTime.UtcNow.AddMinutes(1))).Where(b => b.Data.ScaleId == scale).ToList();
        Assert.Equal([first, second], inRange.OrderBy(b => b.Timestamp).Select(b => b.Hash));
        Assert.Equal(first, inRange.Single(b => b.Hash == second).PreviousHash);
    }
}

[Collection("Portal")]
public class HttpBlockchainTests(PortalFixture portal)
{
    private readonly string _buffer = Path.Combine(Directory.CreateTempSubdirectory("chain-").FullName, "offline_scale_data.json");

    [Fact]
    public Task Http_CreatesVerifiesAndReads() => Chain.CreateVerifyAndRead(new ScaleBlockchain(_buffer, new HttpBlockchainRepository()), "S-http");

    [Fact]
    public async Task OfflineReadings_AreBufferedAndSynced()
    {
        var chain = new ScaleBlockchain(_buffer, new HttpBlockchainRepository());
        portal.Stop();
        try
        {
            Assert.Null(await chain.CreateBlockWithOfflineSupport(Chain.Reading("S-offline", 42m)));
            Assert.True(File.Exists(_buffer));
        }
        finally { portal.Start(); }

        await chain.SyncOfflineBlocks();
        Assert.False(File.Exists(_buffer));
        Assert.Contains(await chain.GetAllBlocks(), b => b.Data.ScaleId == "S-offline" && b.Data.Weight == 42m);
    }
}

public class AzureBlockchainTests(AzuriteFixture azurite) : IClassFixture<AzuriteFixture>
{
    [Fact]
    public async Task Azure_CreatesVerifiesAndReadsAfterReload()
    {
        await Chain.CreateVerifyAndRead(new ScaleBlockchain(Path.Combine(azurite.Location, "buffer.json"), new AzureBlobBlockchainRepository(azurite.Configuration)), "S-azure");

        var reloaded = new ScaleBlockchain(Path.Combine(azurite.Location, "buffer.json"), new AzureBlobBlockchainRepository(azurite.Configuration));
        Assert.True((await reloaded.VerifyChain()).isValid);
        Assert.Equal(3, (await reloaded.GetAllBlocks()).Count());
    }

    [Fact]
    public async Task TamperedBlock_FailsVerification()
    {
        using var own = new AzuriteFixture();
        var hash = await new AzureBlobBlockchainRepository(own.Configuration).CreateBlockAsync(Chain.Reading("S-tamper", 500m));
        var ledger = new Blob(own.Configuration, "briberix-block");
        using (var reader = new StreamReader(await ledger.DownloadFileAsync(hash + ".json")))
        {
            var json = (await reader.ReadToEndAsync()).Replace("\"Weight\":500", "\"Weight\":50");
            await ledger.UploadStreamAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)), hash + ".json");
        }

        var result = await new AzureBlobBlockchainRepository(own.Configuration).VerifyChainAsync();
        Assert.False(result.isValid);
        Assert.Equal([hash], result.invalidBlocks);
    }

    [Fact]
    public async Task FailedUpload_LeavesNoBlockToLinkTo()
    {
        var location = Directory.CreateTempSubdirectory("azurite-").FullName;
        var azurite = Server.Azurite(location);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["ConnectionStrings:AzureStorage"] = Server.AzuriteConnection(azurite.Address) }).Build();
        var repository = new AzureBlobBlockchainRepository(configuration);
        azurite.Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => repository.CreateBlockAsync(Chain.Reading("S-unsaved", 300m)));

        using (Server.Azurite(location, new Uri(azurite.Address).Port))
        {
            var hash = await repository.CreateBlockAsync(Chain.Reading("S-saved", 310m));
            Assert.Equal("0", (await repository.GetBlockByHashAsync(hash)).PreviousHash);
            Assert.Equal(2, (await repository.GetAllBlocksAsync()).Count());
        }
        Directory.Delete(location, true);
    }
}

public class DatabaseBlockchainTests
{
    [Fact]
    public async Task Database_CreatesVerifiesAndReadsAfterReload()
    {
        var dir = Directory.CreateTempSubdirectory("chaindb-").FullName;
        using var sql = new SqlServerStandIn.TdsServer(Path.Combine(dir, "chain.sqlite"), "Chain");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["ConnectionStrings:DefaultConnection"] = $"Server=127.0.0.1,{sql.Start()};Database=Chain;User ID=sa;Password=x;Encrypt=False" }).Build();
        await Chain.CreateVerifyAndRead(new ScaleBlockchain(Path.Combine(dir, "buffer.json"), new DatabaseBlockchainRepository(configuration)), "S-db");

        var reloaded = new ScaleBlockchain(Path.Combine(dir, "buffer.json"), new DatabaseBlockchainRepository(configuration));
        Assert.Equal(3, (await reloaded.GetAllBlocks()).Count());
        Assert.True((await reloaded.VerifyChain()).isValid);
    }

    [Fact]
    public async Task FailedSave_LeavesNoBlockToLinkTo()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("chaindb-").FullName, "chain.sqlite");
        var sql = new SqlServerStandIn.TdsServer(file, "Chain");
        var port = sql.Start();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["ConnectionStrings:DefaultConnection"] = $"Server=127.0.0.1,{port};Database=Chain;User ID=sa;Password=x;Encrypt=False" }).Build();
        var repository = new DatabaseBlockchainRepository(configuration);
        sql.Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => repository.CreateBlockAsync(Chain.Reading("S-unsaved", 300m)));

        using var again = new SqlServerStandIn.TdsServer(file, "Chain");
        again.Start(port);
        Microsoft.Data.SqlClient.SqlConnection.ClearAllPools();
        await repository.CreateBlockAsync(Chain.Reading("S-saved", 310m));
        var reloaded = new DatabaseBlockchainRepository(configuration);
        Assert.Equal(2, (await reloaded.GetAllBlocksAsync()).Count());
        Assert.True((await reloaded.VerifyChainAsync()).isValid);
    }
}
