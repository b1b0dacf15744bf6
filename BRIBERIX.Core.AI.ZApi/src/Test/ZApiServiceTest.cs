using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using BRIBERIX.Core.AI.ZApi.Extensions;
using BRIBERIX.Core.AI.ZApi.Services;
using BRIBERIX.Core.AI.ZApi.Helpers;
using BRIBERIX.Core.Models.Integrations;

namespace BRIBERIX.Core.AI.ZApi.Test;

/// <summary>
/// Simple test class to verify Z.AI service registration and functionality.
/// This demonstrates how to register and use the services in a console application.
/// </summary>
public static class ZApiServiceTest
{
    /// <summary>
    /// Builds a container the way a host would and prints whether each service resolves; it does
    /// not call the remote API.
    /// </summary>
    public static void TestServiceRegistration()
    {
        var services = new ServiceCollection();

        // Setup configuration
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string>
            {
                ["zapi"] = "test-api-key" // In real usage, this would come from appsettings.json
            })
            .Build();

        // ZApiService reads the "zapi" key from IConfiguration in its constructor, so
        // configuration must be registered or resolving it fails.
        services.AddSingleton<IConfiguration>(configuration);

        // Add HTTP client
        services.AddHttpClient();

        // Register Z.AI services
        services.AddZApiServices();

        // Build service provider
        var serviceProvider = services.BuildServiceProvider();

        // Test service resolution
        var zApiService = serviceProvider.GetService<ZApiService>();
        // GetService returns null rather than throwing when a type is unregistered, so a missing
        // registration shows up as "False" in the output.
        var zApiHelper = serviceProvider.GetService<ZApiHelper>();

        Console.WriteLine($"ZApiService resolved: {zApiService != null}");
        Console.WriteLine($"ZApiHelper resolved: {zApiHelper != null}");
    }
}
