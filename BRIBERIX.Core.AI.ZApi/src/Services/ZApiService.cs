using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models.Integrations;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BRIBERIX.Core.AI.ZApi.Services;

/// <summary>
/// Service for Z.AI API integration supporting chat completions and video generation
/// </summary>
public class ZApiService
{
    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    private readonly string _baseUrl;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Initializes a new instance of the ZApiService class
    /// </summary>
    /// <param name="httpClientFactory">The HTTP client factory</param>
    /// <param name="configuration">Configuration containing API key</param>
    public ZApiService(IHttpClientFactory httpClientFactory, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The client comes from the factory, which manages handler lifetime; settings below apply
        // only to this instance.
        _httpClient = httpClientFactory.CreateClient();
        // Construction fails without the "zapi" key, so resolution of this service and everything
        // depending on it throws.
        _apiKey = configuration["zapi"] ?? throw new InvalidOperationException("Z.AI API key not found in configuration");
        // The trailing slash matters: relative paths like "chat/completions" are appended to it,
        // whereas without it the last segment "v4" would be replaced. "zapiBaseUrl" points it at
        // another host, e.g. a stand-in.
        _baseUrl = configuration["zapiBaseUrl"] ?? "https://api.z.ai/api/paas/v4/";

        // Configure HTTP client
        _httpClient.BaseAddress = new Uri(_baseUrl);
        // The bearer token is fixed per instance, so a changed key takes effect only for newly
        // constructed services.
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        _httpClient.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue("en-US"));
        // Long generation calls can exceed the default 100-second timeout; a timeout surfaces as
        // TaskCanceledException, caught by the general handler.
        _httpClient.Timeout = TimeSpan.FromSeconds(120); // 2 minutes timeout for API calls

        // Configure JSON options
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };
    }

    /// <summary>
    /// Create a chat completion with Z.AI
    /// </summary>
    /// <param name="request">The chat completion request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Chat completion response</returns>
    public async Task<ZApiChatResponse> CreateChatCompletionAsync(ZApiChatRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            LoggingHelper<ZApiService>.LogInformation($"Creating chat completion with model: {request.Model}", false);
            LoggingHelper<ZApiService>.LogInformation($"Using base URL: {_baseUrl}", false);
            LoggingHelper<ZApiService>.LogInformation($"API Key configured: {!string.IsNullOrEmpty(_apiKey)}", false);

            var json = JsonSerializer.Serialize(request, _jsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // The whole request body is logged, including any Base64 frame data and system prompt.
            LoggingHelper<ZApiService>.LogInformation($"Request JSON: {json}", false);
            LoggingHelper<ZApiService>.LogInformation($"Full URL: {_httpClient.BaseAddress}chat/completions", false);
            var response = await _httpClient.PostAsync("chat/completions", content, cancellationToken);

            // The response body is read before throwing so the provider's error text reaches the
            // exception message, which callers match on.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                LoggingHelper<ZApiService>.LogError($"HTTP error occurred while creating chat completion: {response.StatusCode} - {errorContent}", false);
                LoggingHelper<ZApiService>.LogError($"Request URL: {_httpClient.BaseAddress}chat/completions", false);
                // The Authorization header is excluded so the API key is not written to logs.
                LoggingHelper<ZApiService>.LogError($"Request Headers: {string.Join(", ", _httpClient.DefaultRequestHeaders.Where(h => h.Key != "Authorization").Select(h => $"{h.Key}: {string.Join(", ", h.Value)}"))}", false);
                throw new HttpRequestException($"HTTP {response.StatusCode}: {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<ZApiChatResponse>(responseContent, _jsonOptions);

            LoggingHelper<ZApiService>.LogInformation($"Chat completion created successfully. Response ID: {result?.Id}", false);
            // Deserialize returns null for a literal "null" body; that case is reported as
            // InvalidOperationException.
            return result ?? throw new InvalidOperationException("Failed to deserialize chat completion response");
        }
        catch (HttpRequestException ex)
        {
            LoggingHelper<ZApiService>.LogError($"HTTP error occurred while creating chat completion: {ex.Message}", false);
            throw;
        }
        catch (JsonException ex)
        {
            LoggingHelper<ZApiService>.LogError($"JSON serialization error occurred while creating chat completion: {ex.Message}", false);
            throw;
        }
        catch (Exception ex)
        {
            LoggingHelper<ZApiService>.LogError($"Unexpected error occurred while creating chat completion: {ex.Message}", false);
            throw;
        }
    }

    /// <summary>
    /// Create a simple chat completion with text message
    /// </summary>
    /// <param name="message">The user message</param>
    /// <param name="model">The model to use (default: glm-4.5-flash)</param>
    /// <param name="systemMessage">Optional system message</param>
    /// <param name="temperature">Temperature for response randomness (0-2)</param>
    /// <param name="maxTokens">Maximum tokens in response</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Chat completion response</returns>
    public async Task<ZApiChatResponse> CreateSimpleChatCompletionAsync(
        string message,
        string model = "glm-4.5-flash",
        string? systemMessage = null,
        double temperature = 0.7,
        int? maxTokens = null,
        CancellationToken cancellationToken = default)
    {
        var messages = new List<ZApiMessage>();

        // The system message, when present, must come before the user message so the model treats
        // it as instructions.
        if (!string.IsNullOrEmpty(systemMessage))
        {
            messages.Add(new ZApiMessage
            {
                Role = "system",
                Content = systemMessage
            });
        }

        messages.Add(new ZApiMessage
        {
            Role = "user",
            Content = message
        });

        var request = new ZApiChatRequest
        {
            Model = model,
            Messages = messages,
            Temperature = temperature,
            MaxTokens = maxTokens
        };

        return await CreateChatCompletionAsync(request, cancellationToken);
    }

    /// <summary>
    /// Generate a video using Z.AI
    /// </summary>
    /// <param name="request">The video generation request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Video generation response</returns>
    public async Task<ZApiVideoResponse> GenerateVideoAsync(ZApiVideoRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            LoggingHelper<ZApiService>.LogInformation($"Generating video with model: {request.Model}, prompt: {request.Prompt}", false);

            var json = JsonSerializer.Serialize(request, _jsonOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync("videos", content, cancellationToken);
            // Unlike chat completion, the error body is not read here; the exception carries only
            // the status code.
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<ZApiVideoResponse>(responseContent, _jsonOptions);

            LoggingHelper<ZApiService>.LogInformation($"Video generation initiated successfully. Response ID: {result?.Id}", false);
            return result ?? throw new InvalidOperationException("Failed to deserialize video generation response");
        }
        catch (HttpRequestException ex)
        {
            LoggingHelper<ZApiService>.LogError($"HTTP error occurred while generating video: {ex.Message}", false);
            throw;
        }
        catch (JsonException ex)
        {
            LoggingHelper<ZApiService>.LogError($"JSON serialization error occurred while generating video: {ex.Message}", false);
            throw;
        }
        catch (Exception ex)
        {
            LoggingHelper<ZApiService>.LogError($"Unexpected error occurred while generating video: {ex.Message}", false);
            throw;
        }
    }

    /// <summary>
    /// Get video generation status
    /// </summary>
    /// <param name="videoId">The video ID from the generation response</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Video response with current status</returns>
    public async Task<ZApiVideoResponse> GetVideoAsync(string videoId, CancellationToken cancellationToken = default)
    {
        try
        {
            LoggingHelper<ZApiService>.LogInformation($"Retrieving video with ID: {videoId}", false);

            // videoId is inserted without escaping, so IDs containing '/' or '?' change the
            // request path.
            var response = await _httpClient.GetAsync($"videos/{videoId}", cancellationToken);
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = JsonSerializer.Deserialize<ZApiVideoResponse>(responseContent, _jsonOptions);

            LoggingHelper<ZApiService>.LogInformation($"Video retrieved successfully. Status: {result?.Status}", false);
            return result ?? throw new InvalidOperationException("Failed to deserialize video response");
        }
        catch (HttpRequestException ex)
        {
            LoggingHelper<ZApiService>.LogError($"HTTP error occurred while retrieving video: {ex.Message}", false);
            throw;
        }
        catch (JsonException ex)
        {
            LoggingHelper<ZApiService>.LogError($"JSON serialization error occurred while retrieving video: {ex.Message}", false);
            throw;
        }
        catch (Exception ex)
        {
            LoggingHelper<ZApiService>.LogError($"Unexpected error occurred while retrieving video: {ex.Message}", false);
            throw;
        }
    }

    /// <summary>
    /// Create a simple video generation request
    /// </summary>
    /// <param name="prompt">The text prompt for video generation</param>
    /// <param name="model">The model to use (default: cogvideox-3)</param>
    /// <param name="width">Video width (default: 1920)</param>
    /// <param name="height">Video height (default: 1080)</param>
    /// <param name="duration">Video duration in seconds (default: 5)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Video generation response</returns>
    public async Task<ZApiVideoResponse> CreateSimpleVideoAsync(
        string prompt,
        string model = "cogvideox-3",
        int width = 1920,
        int height = 1080,
        int duration = 5,
        CancellationToken cancellationToken = default)
    {
        var request = new ZApiVideoRequest
        {
            Model = model,
            Prompt = prompt,
            Width = width,
            Height = height,
            Duration = duration
        };

        return await GenerateVideoAsync(request, cancellationToken);
    }
}
