/*
 * Uploads local files to a server endpoint as multipart form data, with a bearer token. Both
 * UploadFile overloads read the whole file into memory and send it in one POST; the second
 * overload also adds a server path to the query string. UploadFileInChunks instead reads the file
 * in 4 MB pieces and posts each one with a shared batch id, its chunk number and the total count,
 * so the server can reassemble them. Every method creates and disposes its own HttpClient with a
 * 30-minute timeout, and on a non-success status or any other error each method logs and then
 * rethrows.
 */
using BRIBERIX.Core.Helper.Logging;
using System;
using System.Buffers;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Helper.Files;
public class FileUploader
{
    private readonly string _baseUploadUrl;
    private readonly string _apiKey;
    /// <summary>
    /// 4,194,304 bytes; it sizes both the read buffer and the totalChunks calculation, so the two
    /// always agree.
    /// </summary>
    private const int _chunkSize = 4 * 1024 * 1024; // 4MB

    public FileUploader(string uploadUrl, string apiKey)
    {
        _baseUploadUrl = uploadUrl;
        _apiKey = apiKey;
    }

    /// <summary>
    /// A new client per upload call means no connection or header state is shared between uploads;
    /// the 30-minute timeout applies to each single POST, including the largest whole-file request.
    /// </summary>
    private HttpClient CreateHttpClient()
    {
        var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        return httpClient;
    }

    /// <summary>
    /// Upload file without specifiy a path.
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public async Task UploadFile(string filePath)
    {
        try
        {
            using (HttpClient httpClient = CreateHttpClient())
            {
                // Memory use grows with file size here, since the whole file is held at once;
                // UploadFileInChunks holds at most one 4 MB buffer.
                using (ByteArrayContent fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(filePath)))
                {
                    using (MultipartFormDataContent formData = new MultipartFormDataContent())
                    {
                        // The form field is named "file", and the file name sent is the local name
                        // without its directory.
                        formData.Add(fileContent, "file", Path.GetFileName(filePath));

                        // Failures are logged and then thrown, as the chunked upload does, so
                        // callers can detect a failed upload.
                        HttpResponseMessage response = await httpClient.PostAsync(_baseUploadUrl, formData);

                        if (response.IsSuccessStatusCode)
                        {
                            LoggingHelper<FileUploader>.LogInformation($"File '{Path.GetFileName(filePath)}' uploaded successfully.");
                        }
                        else
                        {
                            LoggingHelper<FileUploader>.LogError($"Error uploading file '{Path.GetFileName(filePath)}': {response.StatusCode} - {response.ReasonPhrase}");
                            throw new HttpRequestException($"Error uploading file '{Path.GetFileName(filePath)}': {response.StatusCode} - {response.ReasonPhrase}");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // This also catches the HttpRequestException thrown for a bad status, so that failure
            // is logged twice before being rethrown.
            LoggingHelper<FileUploader>.LogError("Error occurred during file upload: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Upload file specifying a path.
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public async Task UploadFile(string filePath, string path)
    {
        try
        {
            using (HttpClient httpClient = CreateHttpClient())
            {
                using (ByteArrayContent fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(filePath)))
                {
                    using (MultipartFormDataContent formData = new MultipartFormDataContent())
                    {
                        formData.Add(fileContent, "file", Path.GetFileName(filePath));

                        // Only path is escaped; the base URL must not already carry a query
                        // string, because "?" is appended directly.
                        string uploadUrl = _baseUploadUrl + "?path=" + Uri.EscapeDataString(path);

                        HttpResponseMessage response = await httpClient.PostAsync(uploadUrl, formData);

                        if (response.IsSuccessStatusCode)
                        {
                            LoggingHelper<FileUploader>.LogInformation($"File '{Path.GetFileName(filePath)}' uploaded successfully to '{path}'.");
                        }
                        else
                        {
                            LoggingHelper<FileUploader>.LogError($"Error uploading file '{Path.GetFileName(filePath)}' to '{path}': {response.StatusCode} - {response.ReasonPhrase}");
                            throw new HttpRequestException($"Error uploading file '{Path.GetFileName(filePath)}' to '{path}': {response.StatusCode} - {response.ReasonPhrase}");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<FileUploader>.LogError("Error occurred during file upload: " + ex.Message);
            throw;
        }
    }

    public async Task UploadFileInChunks(string filePath, string path)
    {
        try
        {
            var fileName = Path.GetFileName(filePath);
            long fileSize = new FileInfo(filePath).Length;
            // The GUID text is followed by the current UTC tick count; the same batchId goes into
            // every chunk's URL and form file name so the server can group the chunks.
            string batchId = Guid.NewGuid().ToString() + DateTime.UtcNow.Ticks;

            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (var httpClient = CreateHttpClient())
            {
                int chunkNumber = 1;
                byte[] buffer = new byte[_chunkSize];
                // Rounded up: a 10,485,760-byte file gives 2.5, so 3 chunks of 4 MB, 4 MB and 2
                // MB. An empty file gives 0, the loop never runs, no request is sent, and the
                // success log reports 0 chunks.
                int totalChunks = (int)Math.Ceiling(fileSize / (double)_chunkSize);

                // Read until the end of the stream
                int bytesRead;
                // The loop ends when ReadAsync returns 0 at the end of the stream.
                while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    using (var formData = new MultipartFormDataContent())
                    {
                        // Only the first bytesRead bytes of the reused buffer are sent, so
                        // leftover bytes from the previous chunk are not included in a shorter
                        // last chunk.
                        using (var content = new ByteArrayContent(buffer, 0, bytesRead))
                        {
                            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                            // Chunk file names follow the pattern batchId_chunk_N, with N starting
                            // at 1.
                            formData.Add(content, "file", $"{batchId}_chunk_{chunkNumber}");

                            string chunkUploadUrl = $"{_baseUploadUrl}?finalFileName={Uri.EscapeDataString(fileName)}&batchId={batchId}&path={Uri.EscapeDataString(path)}&chunkNumber={chunkNumber}&totalChunks={totalChunks}";

                            HttpResponseMessage response = await httpClient.PostAsync(chunkUploadUrl, formData);

                            if (!response.IsSuccessStatusCode)
                            {
                                LoggingHelper<FileUploader>.LogError($"Error uploading chunk {chunkNumber} of '{fileName}' to '{path}': {response.StatusCode} - {response.ReasonPhrase}");
                                throw new HttpRequestException($"Error uploading chunk {chunkNumber} of '{fileName}': {response.StatusCode} - {response.ReasonPhrase}");
                            }

                            // The counter is incremented only after a successful POST, because a
                            // failure throws first; sent chunks are therefore numbered 1, 2, 3 and
                            // so on, with no gaps.
                            chunkNumber++;
                        }
                    }
                }

                LoggingHelper<FileUploader>.LogInformation($"File '{fileName}' uploaded successfully to '{path}' in {totalChunks} chunks.");
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<FileUploader>.LogError("Error occurred during file chunk upload: " + ex.Message);
            // Any chunk failure stops the upload here, leaving earlier chunks already on the
            // server under this batchId.
            throw;
        }
    }
}
