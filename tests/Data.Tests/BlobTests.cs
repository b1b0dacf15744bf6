using BRIBERIX.Core.Azure;
using Microsoft.Extensions.Configuration;

/// <summary>
/// Azurite's blob service in a temporary folder.
/// </summary>
public sealed class AzuriteFixture : IDisposable
{
    public string Location { get; } = Directory.CreateTempSubdirectory("azurite-").FullName;
    public Server Server { get; }

    public AzuriteFixture() => Server = Server.Azurite(Location);

    public IConfiguration Configuration => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:AzureStorage"] = Server.AzuriteConnection(Server.Address) }).Build();

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(Location, true);
    }
}

public class BlobTests(AzuriteFixture azurite) : IClassFixture<AzuriteFixture>
{
    [Fact]
    public async Task Upload_DownloadAndProperties()
    {
        var blob = new Blob(azurite.Configuration, "roundtrip");
        var file = Path.Combine(azurite.Location, "ticket.json");
        await File.WriteAllTextAsync(file, "{\"weight\":12}");
        await blob.UploadFileAsync(file, "tickets/1.json");
        await blob.UploadStreamAsync(new MemoryStream([1, 2, 3]), "raw/1.bin");

        using (var reader = new StreamReader(await blob.DownloadFileAsync("tickets/1.json")))
            Assert.Equal("{\"weight\":12}", await reader.ReadToEndAsync());
        var copy = Path.Combine(azurite.Location, "copy.bin");
        await blob.DownloadFileAsync("raw/1.bin", copy);
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(copy));
        var properties = await blob.GetFilePropertiesAsync("tickets/1.json");
        Assert.Equal(("application/json", 13L), (properties.ContentType, properties.ContentLength));
    }

    [Fact]
    public async Task List_ExistsAndDelete()
    {
        var blob = new Blob(azurite.Configuration, "listing");
        foreach (var name in new[] { "a/1.txt", "a/2.txt", "b/1.txt" })
            await blob.UploadStreamAsync(new MemoryStream([0]), name);

        Assert.Equal(["a/1.txt", "a/2.txt"], await blob.ListFilesAsync("a/"));
        Assert.True(await blob.DeleteFileAsync("a/1.txt"));
        Assert.False(await blob.DeleteFileAsync("a/1.txt"));
        Assert.False(await blob.FileExistsAsync("a/1.txt"));
        Assert.True(await blob.FileExistsAsync("b/1.txt"));
        Assert.Equal(2, (await blob.ListFilesAsync()).Count);
    }

    [Fact]
    public async Task SasUrl_GrantsReadingThePrivateBlob()
    {
        var blob = new Blob(azurite.Configuration, "shared");
        await blob.UploadStreamAsync(new MemoryStream("report"u8.ToArray()), "r.txt");
        using var http = new HttpClient();

        Assert.Equal("report", await http.GetStringAsync(await blob.GetFileUrlAsync("r.txt", TimeSpan.FromMinutes(5))));
        Assert.False((await http.GetAsync(await blob.GetFileUrlAsync("r.txt"))).IsSuccessStatusCode);
    }
}
