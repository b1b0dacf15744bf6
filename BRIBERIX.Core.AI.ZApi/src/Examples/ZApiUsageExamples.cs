/*
 * Demonstrates the Z API integration by building a container with an in-memory "zapi"
 * configuration entry and resolving both ZApiService and ZApiHelper. It then runs four examples in
 * sequence: a prompt with a system instruction, a prompt whose token usage is reported, a
 * hand-built chat request sent straight to the service, and a video generation that is awaited
 * before its URL is read. Each example has its own try/catch, so a failure is printed and the next
 * example still runs. ZApiControllerExample wraps the helper for controller use and turns
 * exceptions into a fixed reply or an error object.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using BRIBERIX.Core.AI.ZApi.Helpers;
using BRIBERIX.Core.AI.ZApi.Services;
using BRIBERIX.Core.AI.ZApi.Extensions;
using BRIBERIX.Core.Models.Integrations;

namespace BRIBERIX.Core.AI.ZApi.Examples
{
    /// <summary>
    /// Examples of how to use the Z API integration.
    /// </summary>
    public static class ZApiUsageExamples
    {
        public static async Task ExampleUsage()
        {
            // Setup services
            var services = new ServiceCollection();

            // Configure configuration with Z API key
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string>
                {
                    {"zapi", "your-api-key-here"}
                })
                .Build();

            services.AddSingleton<IConfiguration>(configuration);
            services.AddHttpClient();
            services.AddZApiServices();

            var serviceProvider = services.BuildServiceProvider();

            // Get the Z API service and helper
            var zApiService = serviceProvider.GetRequiredService<ZApiService>();
            // The helper offers shorter calls, while the service used in example 3 takes a full
            // ZApiChatRequest whose model, messages and sampling settings are chosen by the
            // caller.
            var zApiHelper = serviceProvider.GetRequiredService<ZApiHelper>();

            // Example 1: Simple text generation
            try
            {
                var response = await zApiHelper.GetTextResponseAsync(
                    "Hello, please introduce yourself.",
                    "You are a helpful AI assistant."
                );

                Console.WriteLine($"AI Response: {response}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
            }

            // Example 2: Using the service directly with usage information
            try
            {
                var (content, usage) = await zApiHelper.GetResponseWithUsageAsync(
                    "What is the capital of France?"
                );

                Console.WriteLine($"AI Response: {content}");
                // Usage can come back null, so the token count is printed only when it is present.
                if (usage is not null)
                {
                    Console.WriteLine($"Tokens used: {usage.TotalTokens}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
            }

            // Example 3: Advanced usage with model selection
            try
            {
                var request = new ZApiChatRequest
                {
                    Model = "glm-4.5",
                    Messages = new List<ZApiMessage>
                    {
                        new ZApiMessage { Role = "system", Content = "You are a helpful coding assistant." },
                        new ZApiMessage { Role = "user", Content = "Write a simple C# function to calculate the factorial of a number." }
                    },
                    Temperature = 0.3,
                    MaxTokens = 500
                };

                var response = await zApiService.CreateChatCompletionAsync(request);
                // Each null-conditional step yields null when the response has no choices, no
                // message or no content, and the interpolation below then prints an empty string
                // instead of throwing.
                var aiResponse = response.Choices?.FirstOrDefault()?.Message?.Content;

                Console.WriteLine($"AI Response: {aiResponse}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
            }

            // Example 4: Video generation with async pattern
            try
            {
                var videoResponse = await zApiHelper.GenerateVideoAndWaitAsync(
                    "A beautiful sunset over the ocean",
                    TimeSpan.FromMinutes(5)
                );

                // The URL is read only after the completion check, so a response that did not
                // complete prints nothing for this example.
                if (zApiHelper.IsVideoCompleted(videoResponse))
                {
                    var videoUrl = zApiHelper.GetFirstVideoUrl(videoResponse);
                    Console.WriteLine($"Video URL: {videoUrl}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Example controller showing how to use Z API in an MVC application.
        /// </summary>
        public class ZApiControllerExample
        {
            private readonly ZApiHelper _zApiHelper;

            public ZApiControllerExample(ZApiHelper zApiHelper)
            {
                _zApiHelper = zApiHelper;
            }

            public async Task<string> GetAiResponse(string message)
            {
                // Any exception is replaced by the same fixed text, so callers always receive a
                // string and can tell an error from a reply only by that text.
                try
                {
                    return await _zApiHelper.GetTextResponseAsync(message);
                }
                catch (Exception)
                {
                    return "Sorry, I encountered an error processing your request.";
                }
            }

            /// <summary>
            /// Returns an anonymous object that carries Success, VideoUrl and the response Status
            /// on success, and Success false with the exception message on failure.
            /// </summary>
            public async Task<object> GenerateVideo(string prompt)
            {
                try
                {
                    // This call omits the TimeSpan argument passed in example 4. Success is set to
                    // true whenever the call returns, whatever Status holds, and VideoUrl is
                    // whatever GetFirstVideoUrl gives for that response.
                    var videoResponse = await _zApiHelper.GenerateVideoAndWaitAsync(prompt);

                    return new
                    {
                        Success = true,
                        VideoUrl = _zApiHelper.GetFirstVideoUrl(videoResponse),
                        Status = videoResponse.Status
                    };
                }
                catch (Exception ex)
                {
                    return new
                    {
                        Success = false,
                        Error = ex.Message
                    };
                }
            }
        }
    }
}
