using Microsoft.Extensions.DependencyInjection;
using BRIBERIX.Core.AI.ZApi.Services;
using BRIBERIX.Core.AI.ZApi.Helpers;

namespace BRIBERIX.Core.AI.ZApi.Extensions;

/// <summary>
/// Extension methods for registering ZApi services in DI container
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers ZApi services in the DI container
    /// </summary>
    /// <param name="services">ServiceCollection instance</param>
    /// <returns>IServiceCollection instance</returns>
    public static IServiceCollection AddZApiServices(this IServiceCollection services)
    {
        // Scoped lifetime ties each ZApiService, and its configured HttpClient, to one scope;
        // resolving from the root provider, as the test does, makes them live as long as the
        // provider.
        services.AddScoped<ZApiService>();
        services.AddScoped<ZApiHelper>();
        services.AddScoped<ZApiImageAnalysisService>();

        return services;
    }
}
