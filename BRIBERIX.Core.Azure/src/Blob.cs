using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Azure;

public class Blob
{
    private readonly BlobServiceClient _blobServiceClient;
    private readonly string _containerName;
    private readonly string _connectionString;

    /// <summary>
    /// Initializes a new instance of the Blob class
    /// </summary>
    /// <param name="configuration">Application configuration</param>
    /// <param name="containerName">Name of the blob container (defaults to "briberix-files")</param>
    public Blob(IConfiguration configuration, string containerName = "briberix-files")
    {
        // A missing "AzureStorage" connection string fails at construction rather than on first
        // use.
        _connectionString = configuration.GetConnectionString("AzureStorage")
            ?? throw new ArgumentNullException(nameof(configuration), "Azure Storage connection string not found in configuration.");

        _containerName = containerName;
        _blobServiceClient = new BlobServiceClient(_connectionString);
    }

    /// <summary>
    /// Creates the blob container if it doesn't exist
    /// </summary>
    public async Task<BlobContainerClient> CreateContainerIfNotExistsAsync()
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(_containerName);
        await containerClient.CreateIfNotExistsAsync();
        return containerClient;
    }

    /// <summary>
    /// Uploads a file to blob storage
    /// </summary>
    /// <param name="localFilePath">Local file path to upload</param>
    /// <param name="blobPath">Blob path in storage</param>
    public async Task UploadFileAsync(string localFilePath, string blobPath)
    {
        // Every operation first ensures the container exists, which costs an extra request per
        // call but lets the class work against a fresh account.
        var containerClient = await CreateContainerIfNotExistsAsync();
        var blockBlobClient = containerClient.GetBlockBlobClient(blobPath);
        using var fileStream = File.OpenRead(localFilePath);
        // UploadAsync with options overwrites an existing blob at the same path.
        await blockBlobClient.UploadAsync(fileStream, new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders
            {
                ContentType = Path.GetExtension(localFilePath).ToLower() switch
                {
                    ".json" => "application/json",
                    ".pdf" => "application/pdf",
                    ".doc" => "application/msword",
                    ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    ".xls" => "application/vnd.ms-excel",
                    ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    ".png" => "image/png",
                    ".jpg" => "image/jpeg",
                    ".jpeg" => "image/jpeg",
                    ".gif" => "image/gif",
                    _ => "application/octet-stream"
                }
            }
        });
    }

    /// <summary>
    /// Uploads a file from a stream to blob storage
    /// </summary>
    /// <param name="stream">Stream to upload</param>
    /// <param name="blobPath">Blob path in storage</param>
    /// <param name="contentType">Content type of the file</param>
    public async Task UploadStreamAsync(Stream stream, string blobPath, string? contentType = null)
    {
        var containerClient = await CreateContainerIfNotExistsAsync();
        var blockBlobClient = containerClient.GetBlockBlobClient(blobPath);

        // Upload the stream
        await blockBlobClient.UploadAsync(stream, new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders { ContentType = contentType ?? "application/octet-stream" }
        });
    }

    /// <summary>
    /// Downloads a file as a stream
    /// </summary>
    /// <param name="blobPath">Blob path in storage</param>
    /// <returns>Stream containing the file content</returns>
    public async Task<Stream> DownloadFileAsync(string blobPath)
    {
        var containerClient = await CreateContainerIfNotExistsAsync();
        var blockBlobClient = containerClient.GetBlockBlobClient(blobPath);
        // The returned stream reads lazily from storage and is owned by the caller, who must
        // dispose it; passing false means later changes to the blob are not tracked.
        return await blockBlobClient.OpenReadAsync(false);
    }

    /// <summary>
    /// Downloads a file to a local path
    /// </summary>
    /// <param name="blobPath">Blob path in storage</param>
    /// <param name="localFilePath">Local file path to save to</param>
    public async Task DownloadFileAsync(string blobPath, string localFilePath)
    {
        var containerClient = await CreateContainerIfNotExistsAsync();
        var blockBlobClient = containerClient.GetBlockBlobClient(blobPath);
        await blockBlobClient.DownloadToAsync(localFilePath);
    }

    /// <summary>
    /// Deletes a file from blob storage
    /// </summary>
    /// <param name="blobPath">Blob path in storage</param>
    /// <returns>True if deletion was successful, false otherwise</returns>
    public async Task<bool> DeleteFileAsync(string blobPath)
    {
        var containerClient = await CreateContainerIfNotExistsAsync();
        var blockBlobClient = containerClient.GetBlockBlobClient(blobPath);
        // Returns false when the blob was already absent rather than throwing.
        var response = await blockBlobClient.DeleteIfExistsAsync();
        return response;
    }

    /// <summary>
    /// Lists all blobs in the container
    /// </summary>
    /// <param name="prefix">Optional prefix to filter blobs</param>
    /// <returns>List of blob names</returns>
    public async Task<List<string>> ListFilesAsync(string? prefix = null)
    {
        var containerClient = await CreateContainerIfNotExistsAsync();
        var blobs = new List<string>();

        // A null or empty prefix lists every blob in the container; the whole listing is buffered
        // into memory before returning.
        await foreach (var blobItem in string.IsNullOrEmpty(prefix)
            ? containerClient.GetBlobsAsync()
            : containerClient.GetBlobsAsync(prefix: prefix))
        {
            blobs.Add(blobItem.Name);
        }

        return blobs;
    }

    /// <summary>
    /// Checks if a blob exists
    /// </summary>
    /// <param name="blobPath">Blob path in storage</param>
    /// <returns>True if blob exists, false otherwise</returns>
    public async Task<bool> FileExistsAsync(string blobPath)
    {
        var containerClient = await CreateContainerIfNotExistsAsync();
        var blockBlobClient = containerClient.GetBlockBlobClient(blobPath);
        var response = await blockBlobClient.ExistsAsync();
        return response;
    }

    /// <summary>
    /// Gets the properties of a blob
    /// </summary>
    /// <param name="blobPath">Blob path in storage</param>
    /// <returns>Blob properties</returns>
    public async Task<BlobProperties> GetFilePropertiesAsync(string blobPath)
    {
        var containerClient = await CreateContainerIfNotExistsAsync();
        var blockBlobClient = containerClient.GetBlockBlobClient(blobPath);
        // Throws if the blob does not exist; call FileExistsAsync first when absence is expected.
        var properties = await blockBlobClient.GetPropertiesAsync();
        return properties;
    }

    /// <summary>
    /// Gets a shared access URL for a blob
    /// </summary>
    /// <param name="blobPath">Blob path in storage</param>
    /// <param name="sasTokenExpiry">Expiry time for the SAS token</param>
    /// <returns>Shared access URL</returns>
    public async Task<string> GetFileUrlAsync(string blobPath, TimeSpan? sasTokenExpiry = null)
    {
        var containerClient = await CreateContainerIfNotExistsAsync();
        var blockBlobClient = containerClient.GetBlockBlobClient(blobPath);

        if (sasTokenExpiry.HasValue)
        {
            var sasBuilder = new global::Azure.Storage.Sas.BlobSasBuilder
            {
                // Resource "b" scopes the token to a single blob, so BlobName must match the path
                // used for blockBlobClient.
                BlobContainerName = _containerName,
                BlobName = blobPath,
                Resource = "b",
                ExpiresOn = DateTimeOffset.UtcNow.Add(sasTokenExpiry.Value)
            };

            sasBuilder.SetPermissions(global::Azure.Storage.Sas.BlobSasPermissions.Read);

            var accountName = _blobServiceClient.AccountName;
            // The key is read back out of the connection string because signing a SAS needs a
            // shared key credential; a connection string without AccountKey cannot produce a
            // signed link.
            var accountKeyPart = _connectionString.Split(';')
                .FirstOrDefault(s => s.StartsWith("AccountKey=", StringComparison.OrdinalIgnoreCase));

            // Split('=', 2) cuts only at the first '=', so a base64 key ending in '=' padding
            // stays whole; for "AccountKey=ab==" the key is "ab==".
            var accountKey = accountKeyPart?.Split('=', 2)?[1];
            if (string.IsNullOrEmpty(accountKey))
            {
                throw new InvalidOperationException("Could not find AccountKey in connection string");
            }

            var storageSharedKeyCredential = new global::Azure.Storage.StorageSharedKeyCredential(accountName, accountKey);
            var sasToken = sasBuilder.ToSasQueryParameters(storageSharedKeyCredential).ToString();

            // The SAS query is appended to the plain blob URI, so the link grants read access to
            // this one blob until ExpiresOn and no longer.
            return $"{blockBlobClient.Uri}?{sasToken}";
        }

        // Without an expiry the bare URI is returned, which only works where the container or blob
        // allows anonymous reads.
        return blockBlobClient.Uri.ToString();
    }
}
