using BRIBERIX.Core.Helper.Logging;
using System.Text.Json;

namespace BRIBERIX.Core.Agent.Runtime.Extensions;

/// <summary>
/// Extension methods for IAgentJob to provide easy access to tenant configuration.
/// </summary>
public static class TenantConfigurationExtensions
{
    /// <summary>
    /// Gets a tenant configuration value with type safety and default value support.
    /// </summary>
    /// <typeparam name="T">The expected type of the configuration value.</typeparam>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to retrieve.</param>
    /// <param name="defaultValue">The default value if the key is not found or cannot be converted.</param>
    /// <returns>The configuration value cast to type T, or the default value.</returns>
    public static T GetTenantConfig<T>(this IAgentJob job, string key, T defaultValue = default!)
    {
        // Lookup order is exact type, then JsonElement, then Convert.ChangeType. A missing key or
        // null TenantConfiguration returns defaultValue without logging. Any conversion error logs
        // a warning and returns defaultValue, e.g. a stored "42" read as int gives 42, while "abc"
        // gives defaultValue. ChangeType uses the current culture, so reading "3.5" as double
        // depends on it.
        try
        {
            if (job.TenantConfiguration?.TryGetValue(key, out var value) == true)
            {
                // If already the correct type, return directly
                if (value is T directValue)
                    return directValue;

                // Handle JsonElement conversion (common when deserializing from JSON)
                if (value is JsonElement element)
                {
                    // A JSON null yields null for reference types instead of defaultValue. For
                    // value types it throws and falls back to defaultValue.
                    return JsonSerializer.Deserialize<T>(element.GetRawText())!;
                }

                // Try Convert.ChangeType for other types
                return (T)Convert.ChangeType((dynamic)value, typeof(T));
            }

            return defaultValue;
        }
        catch (Exception ex)
        {
            LoggingHelper<IAgentJob>.LogWarning($"Error getting tenant config '{key}' for job {job.Name}: {ex.Message}. Using default value.", preventFlood: false);
            return defaultValue;
        }
    }

    /// <summary>
    /// Checks if a tenant configuration key exists.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to check.</param>
    /// <returns>True if the key exists, false otherwise.</returns>
    public static bool HasTenantConfig(this IAgentJob job, string key)
    {
        // True even when the stored value is null.
        return job.TenantConfiguration?.ContainsKey(key) == true;
    }

    /// <summary>
    /// Gets a string tenant configuration value with optional default.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to retrieve.</param>
    /// <param name="defaultValue">The default value if the key is not found.</param>
    /// <returns>The configuration value as a string, or the default value.</returns>
    public static string GetTenantConfigString(this IAgentJob job, string key, string defaultValue = "")
    {
        // May return null when the stored value is null or a JSON null.
        return job.GetTenantConfig<string>(key, defaultValue);
    }

    /// <summary>
    /// Gets an integer tenant configuration value with optional default.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to retrieve.</param>
    /// <param name="defaultValue">The default value if the key is not found or cannot be converted.</param>
    /// <returns>The configuration value as an integer, or the default value.</returns>
    public static int GetTenantConfigInt(this IAgentJob job, string key, int defaultValue = 0)
    {
        return job.GetTenantConfig<int>(key, defaultValue);
    }

    /// <summary>
    /// Gets a boolean tenant configuration value with optional default.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to retrieve.</param>
    /// <param name="defaultValue">The default value if the key is not found or cannot be converted.</param>
    /// <returns>The configuration value as a boolean, or the default value.</returns>
    public static bool GetTenantConfigBool(this IAgentJob job, string key, bool defaultValue = false)
    {
        return job.GetTenantConfig<bool>(key, defaultValue);
    }

    /// <summary>
    /// Gets a double tenant configuration value with optional default.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to retrieve.</param>
    /// <param name="defaultValue">The default value if the key is not found or cannot be converted.</param>
    /// <returns>The configuration value as a double, or the default value.</returns>
    public static double GetTenantConfigDouble(this IAgentJob job, string key, double defaultValue = 0.0)
    {
        return job.GetTenantConfig<double>(key, defaultValue);
    }

    /// <summary>
    /// Gets a DateTime tenant configuration value with optional default.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to retrieve.</param>
    /// <param name="defaultValue">The default value if the key is not found or cannot be converted.</param>
    /// <returns>The configuration value as a DateTime, or the default value.</returns>
    public static DateTime GetTenantConfigDateTime(this IAgentJob job, string key, DateTime defaultValue = default!)
    {
        // The default is DateTime.MinValue. Strings are parsed with the current culture.
        return job.GetTenantConfig<DateTime>(key, defaultValue);
    }

    /// <summary>
    /// Gets a tenant configuration value as a specific object type by deserializing from JSON.
    /// </summary>
    /// <typeparam name="T">The expected object type.</typeparam>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to retrieve.</param>
    /// <param name="defaultValue">The default value if the key is not found or cannot be deserialized.</param>
    /// <returns>The configuration value deserialized as type T, or the default value.</returns>
    public static T? GetTenantConfigObject<T>(this IAgentJob job, string key, T? defaultValue = default) where T : class
    {
        // Handles only T itself, JsonElement and string. Any other stored type returns
        // defaultValue without a warning, and JSON null also returns defaultValue.
        try
        {
            if (job.TenantConfiguration?.TryGetValue(key, out var value) == true)
            {
                // If already the correct type, return directly
                if (value is T directValue)
                    return directValue;

                // Handle JsonElement conversion (common when deserializing from JSON)
                if (value is JsonElement element)
                {
                    return JsonSerializer.Deserialize<T>(element.GetRawText()) ?? defaultValue;
                }

                // Handle string values that might be JSON
                if (value is string stringValue)
                {
                    // The string must be JSON text, e.g. ["a","b"] reads as a List<string>, while
                    // a,b throws and falls back to defaultValue. Property names match
                    // case-sensitively.
                    return JsonSerializer.Deserialize<T>(stringValue) ?? defaultValue;
                }
            }

            return defaultValue;
        }
        catch (Exception ex)
        {
            LoggingHelper<IAgentJob>.LogWarning($"Error deserializing tenant config '{key}' for job {job.Name}: {ex.Message}. Using default value.", preventFlood: false);
            return defaultValue;
        }
    }

    /// <summary>
    /// Gets all tenant configuration keys as a list.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    /// <returns>List of all tenant configuration keys, or empty list if no configuration exists.</returns>
    public static List<string> GetTenantConfigKeys(this IAgentJob job)
    {
        // A snapshot, so later changes to TenantConfiguration are not reflected.
        return job.TenantConfiguration?.Keys.ToList() ?? new List<string>();
    }

    /// <summary>
    /// Logs all available tenant configuration keys for debugging purposes.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    public static void LogTenantConfigKeys(this IAgentJob job)
    {
        var keys = job.GetTenantConfigKeys();
        if (keys.Any())
        {
            LoggingHelper<IAgentJob>.LogInformation($"Tenant configuration keys for {job.Name}: {string.Join(", ", keys)}", preventFlood: false);
        }
        else
        {
            LoggingHelper<IAgentJob>.LogInformation($"No tenant configuration found for {job.Name}", preventFlood: false);
        }
    }

    /// <summary>
    /// Gets a tenant configuration value as a List<string> with support for array deserialization.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to retrieve.</param>
    /// <param name="defaultValue">The default value if the key is not found or cannot be deserialized.</param>
    /// <returns>The configuration value as a List<string>, or the default value.</returns>
    public static List<string> GetTenantConfigStringList(this IAgentJob job, string key, List<string>? defaultValue = null)
    {
        // Never null. On a miss, a supplied defaultValue is returned as the same instance.
        // Otherwise a new empty list is returned.
        return job.GetTenantConfigObject<List<string>>(key, defaultValue ?? new List<string>()) ?? new List<string>();
    }

    /// <summary>
    /// Gets a tenant configuration value as a Dictionary<string, string> with support for object deserialization.
    /// </summary>
    /// <param name="job">The agent job instance.</param>
    /// <param name="key">The configuration key to retrieve.</param>
    /// <param name="defaultValue">The default value if the key is not found or cannot be deserialized.</param>
    /// <returns>The configuration value as a Dictionary<string, string>, or the default value.</returns>
    public static Dictionary<string, string> GetTenantConfigDictionary(this IAgentJob job, string key, Dictionary<string, string>? defaultValue = null)
    {
        // Never null. On a miss, a supplied defaultValue is returned as the same instance.
        // Otherwise a new empty dictionary is returned.
        return job.GetTenantConfigObject<Dictionary<string, string>>(key, defaultValue ?? new Dictionary<string, string>()) ?? new Dictionary<string, string>();
    }
}
