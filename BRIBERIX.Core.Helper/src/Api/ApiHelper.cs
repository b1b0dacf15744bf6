using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Helper.Api;

/// <summary>
/// Addresses and admin key of the BRIBERIX portal. They are read once from appsettings.json beside
/// the program and from environment variables prefixed "BRIBERIX_" (which win), e.g.
/// "ApiBaseAddress" or BRIBERIX_ApiBaseAddress. A setting that is not given reads as empty.
/// </summary>
public static class ApiHelper
{
    private static readonly IConfigurationRoot Settings = new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
        .AddEnvironmentVariables("BRIBERIX_")
        .Build();

    /// <summary>
    /// Portal API root without a trailing slash (setting "ApiBaseAddress"); callers append "/Controller/action".
    /// </summary>
    public static string BaseAddress => Setting("ApiBaseAddress").TrimEnd('/');

    /// <summary>
    /// Key used when the configuration has no "ApiKey" of its own (setting "AdminApiKey").
    /// </summary>
    public static string ADMIN_API_KEY => Setting("AdminApiKey");

    /// <summary>
    /// Root of the executor that receives log entries (setting "LoggingServerAddress").
    /// </summary>
    public static string BaseLoggingServerAddress => Setting("LoggingServerAddress").TrimEnd('/');

    /// <summary>
    /// The value of one setting, or an empty string.
    /// </summary>
    internal static string Setting(string key) => Settings[key] ?? string.Empty;
}
