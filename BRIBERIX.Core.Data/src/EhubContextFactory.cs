using System;
using BRIBERIX.Core.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Data;

/// <summary>
/// Design-time factory for creating EhubContext instances
/// </summary>
public class EhubContextFactory : IDesignTimeDbContextFactory<EhubContext>
{
    /// <summary>
    /// Creates a new instance of EhubContext
    /// </summary>
    /// <param name="args">Command line arguments</param>
    /// <returns>Configured EhubContext instance</returns>
    public EhubContext CreateDbContext(string[] args)
    {
        // Runs the same path as the overload with no settings file, so the file is chosen from
        // environment variables.
        return CreateDbContext(args, null);
    }

    /// <summary>
    /// Creates a new instance of EhubContext with explicit appsettings file
    /// </summary>
    /// <param name="args">Command line arguments</param>
    /// <param name="appSettingsFileName">Explicit appsettings file name to use</param>
    /// <returns>Configured EhubContext instance</returns>
    public EhubContext CreateDbContext(string[] args, string appSettingsFileName = null)
    {
        // Build configuration
        var configurationBuilder = new ConfigurationBuilder();
        // Settings must be added before Build; the built configuration is a snapshot of the files
        // added up to this point.
        ConfigureEnvironmentBasedSettings(configurationBuilder, appSettingsFileName);
        var configuration = configurationBuilder.Build();

        // Configure DbContext for ehub connection
        var optionsBuilder = new DbContextOptionsBuilder<EhubContext>();
        // Prefers a dedicated EhubConnection entry and otherwise shares DefaultConnection with
        // CoreContext. If both are absent, null is passed to UseSqlServer.
        var connectionString = configuration.GetConnectionString("EhubConnection") ??
                              configuration.GetConnectionString("DefaultConnection");
        optionsBuilder.UseSqlServer(connectionString);

        return new EhubContext(optionsBuilder.Options);
    }

    /// <summary>
    /// Configures environment-based settings for development, local, and production
    /// </summary>
    /// <param name="configurationBuilder">Configuration builder to add settings to</param>
    /// <param name="explicitFileName">Explicit file name to use, overrides environment-based loading</param>
    /// <returns>Configuration builder with environment-specific settings added</returns>
    private static IConfigurationBuilder ConfigureEnvironmentBasedSettings(IConfigurationBuilder configurationBuilder, string? explicitFileName = null)
    {
        // Set to true once a file is chosen, and cleared below when that file does not exist. This
        // flag alone decides whether appsettings.json is added as a fallback.
        bool envSpecificFileLoaded = false;

        // Check for ASP.NET Core environment variable first, then fallback
        string env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Development";

        // Check for Local environment: DOTNET_ENVIRONMENT=Local or if we're in local development mode
        bool isLocal = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Local" ||
                       Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Local" ||
                       (env == "Development" && Environment.GetEnvironmentVariable("USE_LOCAL_SETTINGS") == "true");

        // An empty string counts as no file and falls through to environment-based selection.
        if (!string.IsNullOrEmpty(explicitFileName))
        {
            // If explicit file name is provided, use it and ignore environment settings
            try
            {
                // Uses AddJsonFile's defaults here, unlike the other branches, so the file is
                // required and is not reloaded on change.
                configurationBuilder.AddJsonFile(explicitFileName);
                Console.WriteLine($"Loading {explicitFileName} (explicitly specified)");
                envSpecificFileLoaded = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load {explicitFileName}: {ex.Message}");
            }
        }
        else
        {
            try
            {
                // Local wins over every other environment value. USE_LOCAL_SETTINGS must be
                // exactly "true" and applies only when env is Development.
                if (isLocal)
                {
                    // Explicit "Local" environment - use appsettings-local.json
                    configurationBuilder.AddJsonFile("appsettings-local.json", optional: false, reloadOnChange: true);
                    Console.WriteLine($"Loading appsettings-local.json for local development");
                    envSpecificFileLoaded = true;
                }
                else if (env == "Development" || env == "Dev")
                {
                    // Reached when ASPNETCORE_ENVIRONMENT is unset, because env then defaults to
                    // "Development". The comparisons are case-sensitive.
                    configurationBuilder.AddJsonFile("appsettings-dev.json", optional: false, reloadOnChange: true);
                    Console.WriteLine($"Loading appsettings-dev.json for CI/Development environment");
                    envSpecificFileLoaded = true;
                }
                else
                {
                    // Any value other than Local, Development or Dev selects the prod file,
                    // including Staging, Test and misspellings.
                    configurationBuilder.AddJsonFile("appsettings-prod.json", optional: false, reloadOnChange: true);
                    Console.WriteLine($"Loading appsettings-prod.json for {env} environment");
                    envSpecificFileLoaded = true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load environment-specific configuration: {ex.Message}");
            }
        }

        // AddJsonFile only records the file and Build opens it, so a chosen file that is missing is
        // taken out again here and counts as not loaded.
        if (envSpecificFileLoaded && configurationBuilder.Sources[^1] is FileConfigurationSource chosen
            && !(chosen.FileProvider ?? configurationBuilder.GetFileProvider()).GetFileInfo(chosen.Path!).Exists)
        {
            configurationBuilder.Sources.Remove(chosen);
            envSpecificFileLoaded = false;
        }

        // Always fallback to the original appsettings.json if no environment-specific file was loaded
        // This ensures backwards compatibility and prevents missing configuration errors
        if (!envSpecificFileLoaded)
        {
            try
            {
                // Reached when no file was chosen or the chosen one is missing. It never adds a
                // second file on top of a selected one.
                configurationBuilder.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                Console.WriteLine($"Loading appsettings.json as fallback");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load fallback appsettings.json: {ex.Message}");
            }
        }

        // This selection logic is repeated in CoreContextFactory, so a change to either factory
        // must be mirrored in the other or they will pick different files.
        return configurationBuilder;
    }
}
