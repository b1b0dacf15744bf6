/*
 * Shows two ways to wire the Z API helper into a dependency injection container and call it.
 * ConfigureServices adds the HTTP client factory and the Z API registrations to a container that
 * the host owns. ManualSetupExample builds its own container with an in-memory configuration,
 * resolves ZApiHelper and sends one prompt. ExampleController receives the helper through its
 * constructor and forwards a message to it.
 */
using Microsoft.Extensions.DependencyInjection;
using BRIBERIX.Core.AI.ZApi.Extensions;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.AI.ZApi.Examples
{
    /// <summary>
    /// Example of how to configure services in your application startup.
    /// </summary>
    public static class ProgramExample
    {
        public static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            // Add Z API services
            services.AddHttpClient();
            services.AddZApiServices();
        }

        public static async Task ManualSetupExample()
        {
            var services = new ServiceCollection();

            // Configure configuration with Z API key
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string>
                {
                    {"zapi", "your-api-key-here"}
                })
                .Build();

            // Registering the in-memory configuration as IConfiguration lets any service the
            // container builds with an IConfiguration constructor parameter read the "zapi" entry.
            services.AddSingleton<IConfiguration>(configuration);
            services.AddHttpClient();
            services.AddZApiServices();

            var serviceProvider = services.BuildServiceProvider();

            // Example usage
            var zApiHelper = serviceProvider.GetRequiredService<Helpers.ZApiHelper>();

            // Any failure of the request is caught and only its message is printed, so the method
            // itself completes normally.
            try
            {
                var response = await zApiHelper.GetTextResponseAsync("Hello, world!");
                Console.WriteLine($"AI Response: {response}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Example controller showing how to inject and use the Z API helper.
        /// </summary>
        public class ExampleController
        {
            private readonly Helpers.ZApiHelper _zApiHelper;

            public ExampleController(Helpers.ZApiHelper zApiHelper)
            {
                _zApiHelper = zApiHelper;
            }

            public async Task<string> GetAiResponse(string message)
            {
                // There is no exception handling here, so errors from the helper reach the caller
                // unchanged.
                return await _zApiHelper.GetTextResponseAsync(message);
            }
        }
    }
}
