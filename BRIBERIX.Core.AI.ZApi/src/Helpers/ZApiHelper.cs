using BRIBERIX.Core.AI.ZApi.Services;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models.Integrations;

namespace BRIBERIX.Core.AI.ZApi.Helpers;

/// <summary>
/// Helper class for Z.AI operations providing simplified methods
/// </summary>
public class ZApiHelper
{
    private readonly ZApiService _zApiService;

    /// <summary>
    /// Initializes a new instance of the ZApiHelper class
    /// </summary>
    /// <param name="zApiService">The Z.AI service instance</param>
    public ZApiHelper(ZApiService zApiService)
    {
        _zApiService = zApiService;
    }

    /// <summary>
    /// Get text response from Z.AI
    /// </summary>
    /// <param name="message">The user message</param>
    /// <param name="systemMessage">Optional system message</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>AI response text</returns>
    public async Task<string> GetTextResponseAsync(string message, string? systemMessage = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Uses the default model and 0.7 temperature of CreateSimpleChatCompletionAsync; there
            // is no way to override them from here.
            var response = await _zApiService.CreateSimpleChatCompletionAsync(
                message,
                systemMessage: systemMessage,
                cancellationToken: cancellationToken);

            var aiMessage = response.Choices?.FirstOrDefault()?.Message?.Content;
            // A missing choice or empty content returns a placeholder string instead of null, so
            // callers cannot distinguish it from real text except by comparing.
            return aiMessage ?? "No response received from AI";
        }
        catch (Exception ex)
        {
            LoggingHelper<ZApiHelper>.LogError($"Error getting text response from Z.AI: {ex.Message}", false);
            throw;
        }
    }

    /// <summary>
    /// Get text response with usage information
    /// </summary>
    /// <param name="message">The user message</param>
    /// <param name="systemMessage">Optional system message</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Tuple containing response text and usage information</returns>
    public async Task<(string Response, ZApiUsage? Usage)> GetResponseWithUsageAsync(string message, string? systemMessage = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _zApiService.CreateSimpleChatCompletionAsync(
                message,
                systemMessage: systemMessage,
                cancellationToken: cancellationToken);

            var aiMessage = response.Choices?.FirstOrDefault()?.Message?.Content ?? "No response received from AI";
            return (aiMessage, response.Usage);
        }
        catch (Exception ex)
        {
            LoggingHelper<ZApiHelper>.LogError($"Error getting response with usage from Z.AI: {ex.Message}", false);
            throw;
        }
    }

    /// <summary>
    /// Create a conversation with multiple messages
    /// </summary>
    /// <param name="messages">List of user messages</param>
    /// <param name="systemMessage">Optional system message</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>AI response text</returns>
    public async Task<string> CreateConversationAsync(List<string> messages, string? systemMessage = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var zApiMessages = new List<ZApiMessage>();

            // Each string becomes a separate user message; there are no assistant turns, so
            // earlier replies are not part of the context.
            if (!string.IsNullOrEmpty(systemMessage))
            {
                zApiMessages.Add(new ZApiMessage
                {
                    Role = "system",
                    Content = systemMessage
                });
            }

            foreach (var message in messages)
            {
                zApiMessages.Add(new ZApiMessage
                {
                    Role = "user",
                    Content = message
                });
            }

            var request = new ZApiChatRequest
            {
                Model = "glm-4.5-flash",
                Messages = zApiMessages
            };

            var response = await _zApiService.CreateChatCompletionAsync(request, cancellationToken);
            var aiMessage = response.Choices?.FirstOrDefault()?.Message?.Content ?? "No response received from AI";
            return aiMessage;
        }
        catch (Exception ex)
        {
            LoggingHelper<ZApiHelper>.LogError($"Error creating conversation with Z.AI: {ex.Message}", false);
            throw;
        }
    }

    /// <summary>
    /// Generate and wait for video completion
    /// </summary>
    /// <param name="prompt">The video generation prompt</param>
    /// <param name="maxWaitTime">Maximum time to wait for completion (default: 10 minutes)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Completed video response</returns>
    public async Task<ZApiVideoResponse> GenerateVideoAndWaitAsync(string prompt, TimeSpan maxWaitTime = default, CancellationToken cancellationToken = default)
    {
        try
        {
            // TimeSpan.Zero equals default, so passing zero also selects the 10-minute wait rather
            // than failing immediately.
            if (maxWaitTime == default)
            {
                maxWaitTime = TimeSpan.FromMinutes(10); // Default 10 minutes
            }

            LoggingHelper<ZApiHelper>.LogInformation($"Starting video generation with prompt: {prompt}", false);

            // Start video generation
            var initialResponse = await _zApiService.CreateSimpleVideoAsync(prompt, cancellationToken: cancellationToken);

            if (string.IsNullOrEmpty(initialResponse.Id))
            {
                throw new InvalidOperationException("No video ID received from Z.AI");
            }

            var videoId = initialResponse.Id;
            var startTime = DateTime.UtcNow;

            // Poll for completion
            while (DateTime.UtcNow - startTime < maxWaitTime)
            {
                // Polling every 5 seconds gives about 120 status requests over the default 10
                // minutes.
                await Task.Delay(5000, cancellationToken); // Wait 5 seconds between checks

                var statusResponse = await _zApiService.GetVideoAsync(videoId, cancellationToken);

                // Status is compared case-insensitively; any value other than completed or failed,
                // including null, keeps polling.
                if (statusResponse.Status?.ToLower() == "completed")
                {
                    LoggingHelper<ZApiHelper>.LogInformation("Video generation completed successfully", false);
                    return statusResponse;
                }
                else if (statusResponse.Status?.ToLower() == "failed")
                {
                    throw new InvalidOperationException($"Video generation failed: {statusResponse.Status}");
                }

                LoggingHelper<ZApiHelper>.LogInformation($"Video generation in progress. Status: {statusResponse.Status}", false);
            }

            throw new TimeoutException($"Video generation timed out after {maxWaitTime.TotalMinutes} minutes");
        }
        catch (Exception ex)
        {
            LoggingHelper<ZApiHelper>.LogError($"Error generating video with Z.AI: {ex.Message}", false);
            throw;
        }
    }

    /// <summary>
    /// Get video URL from completed video response
    /// </summary>
    /// <param name="videoResponse">The completed video response</param>
    /// <returns>First available video URL or null</returns>
    public string? GetFirstVideoUrl(ZApiVideoResponse videoResponse)
    {
        return videoResponse.Videos?.FirstOrDefault()?.Url;
    }

    /// <summary>
    /// Check if video generation is completed
    /// </summary>
    /// <param name="videoResponse">The video response to check</param>
    /// <returns>True if completed, false otherwise</returns>
    public bool IsVideoCompleted(ZApiVideoResponse videoResponse)
    {
        // Requires at least one video as well as the completed status, so a completed response
        // without URLs counts as not done.
        return videoResponse.Status?.ToLower() == "completed" && videoResponse.Videos?.Any() == true;
    }
}
