/*
 * Downloads one file from a server endpoint to a local path over HTTP, sending a bearer token. The
 * constructor builds a single HttpClient with the Authorization header, and every DownloadFile
 * call reuses it until Dispose releases it. DownloadFile puts the server path and two flags into
 * the query string. On a non-success status it logs and throws; otherwise it streams the response
 * body into the local file. Every failure is logged, along with any inner exception message, and
 * rethrown to the caller.
 */
using BRIBERIX.Core.Helper.Logging;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Helper.Files;
public class FileDownloader
{
    private readonly string _downloadUrl;
    private readonly string _apiKey;
    private readonly HttpClient _httpClient;

    public FileDownloader(string downloadUrl, string apiKey)
    {
        _downloadUrl = downloadUrl;
        _apiKey = apiKey;
        _httpClient = new HttpClient();
        _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + apiKey);
    }

    public async Task DownloadFile(string serverPath, string localFilePath, bool saveCopy = false, bool moveFile = false)
    {
        try
        {
            // Construct the request URL
            string requestUrl = $"{_downloadUrl}?path={Uri.EscapeDataString(serverPath)}&saveCopy={saveCopy}&moveFile={moveFile}";

            LoggingHelper<FileDownloader>.LogInformation("Downloading file from: " + requestUrl);

            // Make the HTTP GET request
            using (HttpResponseMessage response = await _httpClient.GetAsync(requestUrl))
            {
                // Check if the request was successful
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read before throwing so the server's own explanation
                    // appears in both the log and the exception message.
                    string errorContent = await response.Content.ReadAsStringAsync();
                    string errorMessage = $"HTTP request failed with status code {response.StatusCode}. Response: {errorContent}";
                    
                    LoggingHelper<FileDownloader>.LogError(errorMessage);
                    throw new HttpRequestException(errorMessage);
                }

                // Write the content to the local file
                using (FileStream fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // FileMode.Create overwrites an existing file at localFilePath, and
                    // FileShare.None keeps other handles from opening it while the bytes are
                    // copied.
                    await response.Content.CopyToAsync(fileStream);
                }
            }

            LoggingHelper<FileDownloader>.LogInformation("File downloaded successfully to: " + localFilePath);
        }
        catch (HttpRequestException httpEx)
        {
            LoggingHelper<FileDownloader>.LogError("HTTP request error during file download: " + httpEx.Message);
            
            if (httpEx.InnerException != null)
            {
                LoggingHelper<FileDownloader>.LogError("Inner exception: " + httpEx.InnerException.Message);
            }
            
            // The HttpRequestException thrown above for a bad status is also caught here, so it is
            // logged twice; throw; rethrows it with its original stack trace.
            throw;
        }
        catch (Exception ex)
        {
            LoggingHelper<FileDownloader>.LogError("Error during file download: " + ex.Message);
            
            if (ex.InnerException != null)
            {
                LoggingHelper<FileDownloader>.LogError("Inner exception: " + ex.InnerException.Message);
            }
            
            throw;
        }
    }

    /// <summary>
    /// Dispose HttpClient
    /// </summary>
    public void Dispose()
    {
        // The null-conditional call does nothing when there is no client; after disposal this
        // instance can no longer download.
        _httpClient?.Dispose();
    }
}
