using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRIBERIX.Core.Helper.Configuration;

public class ConfigurationRootHelper
{
    // Lock object for file operations to prevent concurrent access issues
    private static readonly object _fileLock = new object();

    public static IConfigurationBuilder ConfigureEnvironmentBasedSettings(IConfigurationBuilder configurationBuilder, string? tag = null, string? explicitFileName = null)
    {
        bool settingsLoaded = false;

        // Load based on environment
        string environment = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Development";

        // Check explicit environment name first: DOTNET_ENVIRONMENT or ASPNETCORE_ENVIRONMENT = "Local"
        bool isLocal = System.Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Local" ||
                      System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Local" ||
                      (environment == "Development" && System.Environment.GetEnvironmentVariable("USE_LOCAL_SETTINGS") == "true");

        // Explicit file name takes priority
        if (!string.IsNullOrEmpty(explicitFileName))
        {
            try
            {
                // The explicit file is added as required, and the environment-based files are
                // skipped; only if it is missing is appsettings.json read instead (below).
                configurationBuilder.AddJsonFile(explicitFileName);
                LoggingHelper<ConfigurationRootHelper>.LogInformation($"Loading {explicitFileName} (explicitly specified)");
                settingsLoaded = true;
            }
            catch (Exception ex)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError($"Failed to load {explicitFileName}: {ex.Message}");
            }
        }
        else
        {
            try
            {
                if (isLocal)
                {
                    // Local development settings
                    configurationBuilder.AddJsonFile($"appsettings{tag}-local.json", optional: false, reloadOnChange: true);
                    LoggingHelper<ConfigurationRootHelper>.LogInformation("Loading appsettings-local.json for local development");
                    settingsLoaded = true;
                }
                else if (environment == "Development" || environment == "Dev")
                {
                    // CI/Development uses -dev.json settings
                    configurationBuilder.AddJsonFile($"appsettings{tag}-dev.json", optional: false, reloadOnChange: true);
                    LoggingHelper<ConfigurationRootHelper>.LogInformation("Loading appsettings-dev.json for CI/Development environment");
                    settingsLoaded = true;
                }
                else
                {
                    // Production deployment uses prod settings
                    configurationBuilder.AddJsonFile($"appsettings{tag}-prod.json", optional: false, reloadOnChange: true);
                    LoggingHelper<ConfigurationRootHelper>.LogInformation($"Loading appsettings-prod.json for {environment} environment");
                    settingsLoaded = true;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError($"Failed to load environment-specific configuration: {ex.Message}");
            }
        }

        // AddJsonFile only records the file and Build opens it, so a chosen file that is missing is
        // taken out again here and counts as not loaded.
        if (settingsLoaded && configurationBuilder.Sources[^1] is FileConfigurationSource chosen
            && !(chosen.FileProvider ?? configurationBuilder.GetFileProvider()).GetFileInfo(chosen.Path!).Exists)
        {
            configurationBuilder.Sources.Remove(chosen);
            settingsLoaded = false;
        }

        // Fallback to base appsettings.json if no environment-specific file was loaded
        if (!settingsLoaded)
        {
            try
            {
                configurationBuilder.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                LoggingHelper<ConfigurationRootHelper>.LogInformation("Loading appsettings.json as fallback");
            }
            catch (Exception ex)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError($"Failed to load fallback appsettings.json: {ex.Message}");
            }
        }

        return configurationBuilder;
    }

    /// <summary>
    /// Sets a configuration value in the appsettings.json file (plain JSON format).
    /// This method updates the physical JSON file and is thread-safe.
    /// </summary>
    /// <param name="key">The configuration key (supports nested keys with ':' separator, e.g., "ApiConfiguration:BaseUrlApi")</param>
    /// <param name="value">The value to set for the specified key</param>
    /// <param name="appSettingsJsonFilePath">Path to the appsettings.json file (optional, defaults to current directory)</param>
    /// <exception cref="FileNotFoundException">Thrown when the configuration file does not exist</exception>
    /// <exception cref="DirectoryNotFoundException">Thrown when the configuration file directory does not exist</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown when the agent lacks write permissions to the configuration file or directory</exception>
    /// <exception cref="IOException">Thrown when file I/O operations fail</exception>
    /// <exception cref="JsonException">Thrown when the JSON file is malformed and cannot be parsed</exception>
    /// <example>
    /// <code>
    /// // Set a simple configuration value
    /// SetAppSettingValue("MyKey", "MyValue");
    /// 
    /// // Set a nested configuration value
    /// SetAppSettingValue("ApiConfiguration:BaseUrlApi", "https://api.example.com");
    /// 
    /// // Set with custom file path
    /// SetAppSettingValue("ServerId", "12345", "/path/to/appsettings.json");
    /// </code>
    /// </example>
    /// <remarks>
    /// <para>
    /// This method reads the entire JSON file, updates the specified key, and writes the complete file back.
    /// The operation is atomic using a temporary file and move operation.
    /// </para>
    /// <para>
    /// All file I/O errors are properly handled and can be caught by the caller.
    /// The method uses a lock to prevent concurrent file access issues.
    /// </para>
    /// </remarks>
    public static void SetAppSettingValue(string key, string value, string? appSettingsJsonFilePath = null)
    {
        appSettingsJsonFilePath ??= Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // The temp file sits next to the target, so the final move stays within the same
        // directory.
        string tempFilePath = appSettingsJsonFilePath + ".temp";

        // Use lock to prevent concurrent file access
        lock (_fileLock)
        {
            try
            {
                // Check if the configuration file exists and is accessible
                if (!File.Exists(appSettingsJsonFilePath))
                {
                    throw new FileNotFoundException($"Configuration file not found: {appSettingsJsonFilePath}");
                }

                // Check if the directory exists
                string? directoryPath = Path.GetDirectoryName(appSettingsJsonFilePath);
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    throw new DirectoryNotFoundException($"Configuration directory not found: {directoryPath}");
                }

                // Read the existing JSON file as plain text
                string jsonContent = File.ReadAllText(appSettingsJsonFilePath);

                // Parse the JSON content into a JObject for manipulation
                dynamic jsonObject = JsonConvert.DeserializeObject<JObject>(jsonContent)!;

                // Handle nested keys (e.g., "ApiConfiguration:BaseUrlApi")
                string[] keyParts = key.Split(':');

                if (keyParts.Length > 1)
                {
                    try
                    {
                        // Navigate to the nested object and set the value
                        dynamic current = jsonObject;
                        for (int i = 0; i < keyParts.Length - 1; i++)
                        {
                            // Missing intermediate sections are created as empty objects. For
                            // example, "A:B:C" on an empty file produces {"A":{"B":{"C":value}}}.
                            // If an intermediate part already holds a plain value, the indexing
                            // below throws, and the error is logged and rethrown.
                            if (current[keyParts[i]] == null)
                            {
                                current[keyParts[i]] = new JObject();
                            }
                            current = current[keyParts[i]];
                        }

                        // The last key part is written as a string, so a key such as "ServerId"
                        // set to "12345" is stored as "12345" in quotes, not as the number 12345.
                        // This also replaces an existing object or array at that position.
                        current[keyParts[keyParts.Length - 1]] = value;
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<ConfigurationRootHelper>.LogError($"Error updating JSON structure for key '{key}': {ex.Message}");
                        throw;
                    }
                }
                else
                {
                    // Set simple key-value pair
                    jsonObject[key] = value;
                }

                // Convert back to JSON string with proper formatting
                string updatedJsonContent = JsonConvert.SerializeObject(jsonObject, Formatting.Indented);

                // Write to temporary file first with proper error handling
                try
                {
                    File.WriteAllText(tempFilePath, updatedJsonContent);
                }
                catch (UnauthorizedAccessException ex)
                {
                    // The original exception is kept as the inner exception, and the message
                    // points to the directory so the permission problem can be found.
                    throw new UnauthorizedAccessException($"Access denied writing to configuration file. The agent may not have write permissions to '{directoryPath}'. Consider running the agent with elevated permissions or moving the configuration to a writable location.", ex);
                }
                catch (IOException ex)
                {
                    throw new IOException($"I/O error writing configuration file '{tempFilePath}': {ex.Message}", ex);
                }

                // Atomically replace the original file with proper error handling
                try
                {
                    // The overwrite flag lets the move replace the existing settings file. Readers
                    // only ever see the old file or the fully written new one, never a
                    // half-written file.
                    File.Move(tempFilePath, appSettingsJsonFilePath, true);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new UnauthorizedAccessException($"Access denied replacing configuration file '{appSettingsJsonFilePath}'. The file may be read-only or the agent lacks permissions.", ex);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError(
                    $"Failed to set app setting '{key}' in '{appSettingsJsonFilePath}': {ex.Message}");
                // Every failure is logged once here and then rethrown to the caller. The temp file
                // cleanup below is skipped when this happens.
                throw;
            }
        }

        // Clean up temporary file if it still exists
        try
        {
            // This runs outside the lock. A failure here is only logged, because the settings file
            // has already been replaced.
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
        }
        catch (Exception cleanupEx)
        {
            // Log cleanup failure but don't fail the main operation
            LoggingHelper<ConfigurationRootHelper>.LogError(
                $"Warning: Could not clean up temporary file '{tempFilePath}': {cleanupEx.Message}");
        }
    }

    /// <summary>
    /// Gets a configuration value from the appsettings.json file (plain JSON format).
    /// </summary>
    /// <param name="key">The configuration key (supports nested keys with ':' separator)</param>
    /// <param name="appSettingsJsonFilePath">Path to the appsettings.json file (optional, defaults to current directory)</param>
    /// <returns>The configuration value as a string, or null if the key doesn't exist</returns>
    public static string? GetAppSettingValue(string key, string? appSettingsJsonFilePath = null)
    {
        appSettingsJsonFilePath ??= Path.Combine(AppContext.BaseDirectory, "appsettings.json");

        // Use lock to prevent concurrent file access
        lock (_fileLock)
        {
            try
            {
                // Read the JSON file
                string jsonContent = File.ReadAllText(appSettingsJsonFilePath);
                dynamic jsonObject = JsonConvert.DeserializeObject<JObject>(jsonContent)!;

                // Handle nested keys
                string[] keyParts = key.Split(':');
                dynamic current = jsonObject;

                foreach (string part in keyParts)
                {
                    // An explicit JSON null counts as missing here and returns null, the same as
                    // an absent key.
                    if (current[part] != null)
                    {
                        current = current[part];
                    }
                    else
                    {
                        return null; // Key not found
                    }
                }

                // When the key names a section, the whole subtree is returned as indented JSON
                // text. When it names a plain value, only that value's text is returned, without
                // quotes.
                return current.ToString();
            }
            catch (Exception ex)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError(ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Gets all configuration values from the appsettings.json file as a dictionary.
    /// </summary>
    /// <param name="appSettingsJsonFilePath">Path to the appsettings.json file (optional, defaults to current directory)</param>
    /// <returns>Dictionary containing all configuration key-value pairs</returns>
    public static Dictionary<string, string> GetAllConfigurationValues(string? appSettingsJsonFilePath = null)
    {
        appSettingsJsonFilePath ??= Path.Combine(AppContext.BaseDirectory, "appsettings.json");

        // Use lock to prevent concurrent file access
        lock (_fileLock)
        {
            try
            {
                string jsonContent = File.ReadAllText(appSettingsJsonFilePath);
                JObject jsonObject = JsonConvert.DeserializeObject<JObject>(jsonContent)!;
                Dictionary<string, string> result = new Dictionary<string, string>();

                // An empty prefix makes the top-level property names the keys.
                FlattenJsonObject(jsonObject, "", result);
                return result;
            }
            catch (Exception ex)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError(ex.Message);
                // Any read or parse failure is logged and gives an empty dictionary. This cannot
                // be told apart from an empty settings file.
                return new Dictionary<string, string>();
            }
        }
    }

    /// <summary>
    /// Sets multiple configuration values at once in the appsettings.json file.
    /// </summary>
    /// <param name="configValues">Dictionary of key-value pairs to set</param>
    /// <param name="appSettingsJsonFilePath">Path to the appsettings.json file (optional, defaults to current directory)</param>
    public static void SetMultipleConfigurationValues(Dictionary<string, string> configValues, string? appSettingsJsonFilePath = null)
    {
        appSettingsJsonFilePath ??= Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        string tempFilePath = appSettingsJsonFilePath + ".temp";

        // Use lock to prevent concurrent file access
        lock (_fileLock)
        {
            try
            {
                // Read the existing JSON file
                string jsonContent = File.ReadAllText(appSettingsJsonFilePath);
                dynamic jsonObject = JsonConvert.DeserializeObject<JObject>(jsonContent)!;

                // Update all configuration values
                foreach (var kvp in configValues)
                {
                    string[] keyParts = kvp.Key.Split(':');

                    if (keyParts.Length > 1)
                    {
                        dynamic current = jsonObject;
                        // Same navigation as in SetAppSettingValue: missing sections are created
                        // as empty objects, and each value is stored as a string. Entries are
                        // applied in dictionary enumeration order, so a later key can overwrite a
                        // section that an earlier key created.
                        for (int i = 0; i < keyParts.Length - 1; i++)
                        {
                            if (current[keyParts[i]] == null)
                            {
                                current[keyParts[i]] = new JObject();
                            }
                            current = current[keyParts[i]];
                        }
                        current[keyParts[keyParts.Length - 1]] = kvp.Value;
                    }
                    else
                    {
                        jsonObject[kvp.Key] = kvp.Value;
                    }
                }

                // Convert back to JSON string
                string updatedJsonContent = JsonConvert.SerializeObject(jsonObject, Formatting.Indented);

                // Write to temporary file first
                File.WriteAllText(tempFilePath, updatedJsonContent);

                // Atomically replace the original file
                File.Move(tempFilePath, appSettingsJsonFilePath, true);
            }
            catch (Exception ex)
            {
                // Errors are logged here and rethrown to the caller. A failure part-way leaves the
                // original file untouched, because nothing is written before serialization succeeds.
                LoggingHelper<ConfigurationRootHelper>.LogError(ex.Message);
                throw;
            }
        }

        // Clean up temporary file if it still exists
        if (File.Exists(tempFilePath))
        {
            File.Delete(tempFilePath);
        }
    }

    /// <summary>
    /// Gets configuration section as a dictionary.
    /// </summary>
    /// <param name="sectionName">Name of the configuration section</param>
    /// <param name="appSettingsJsonFilePath">Path to the appsettings.json file (optional, defaults to current directory)</param>
    /// <returns>Dictionary containing the configuration section values</returns>
    public static Dictionary<string, string> GetConfigurationSection(string sectionName, string? appSettingsJsonFilePath = null)
    {
        appSettingsJsonFilePath ??= Path.Combine(AppContext.BaseDirectory, "appsettings.json");

        // Use lock to prevent concurrent file access
        lock (_fileLock)
        {
            try
            {
                string jsonContent = File.ReadAllText(appSettingsJsonFilePath);
                JObject jsonObject = JsonConvert.DeserializeObject<JObject>(jsonContent)!;

                // Only a top-level section name is looked up, so a ':' in sectionName is not split
                // into a path.
                if (jsonObject[sectionName] != null)
                {
                    Dictionary<string, string> result = new Dictionary<string, string>();
                    // Keys in the result carry the section name as a prefix. For example, section
                    // "Api" with property "Url" yields "Api:Url".
                    FlattenJsonObject(jsonObject[sectionName]!, sectionName, result);
                    return result;
                }

                // A missing section gives an empty dictionary rather than null.
                return new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError(ex.Message);
                return new Dictionary<string, string>();
            }
        }
    }

    /// <summary>
    /// Helper method to flatten a JSON object into key-value pairs.
    /// </summary>
    /// <param name="jsonObject">The JSON object to flatten</param>
    /// <param name="prefix">Prefix for nested keys</param>
    /// <param name="result">Dictionary to store the results</param>
    private static void FlattenJsonObject(JToken jsonObject, string prefix, Dictionary<string, string> result)
    {
        if (jsonObject is JObject obj)
        {
            foreach (var prop in obj.Properties())
            {
                // With an empty prefix the property name is used alone. Otherwise the keys follow
                // the same ':' separator that the setters accept.
                string key = string.IsNullOrEmpty(prefix) ? prop.Name : $"{prefix}:{prop.Name}";

                // Only the direct properties are flattened. Nested objects and arrays become one
                // compact JSON string each, so {"A":{"B":1}} gives "A" => "{\"B\":1}", not "A:B"
                // => "1".
                if (prop.Value is JObject || prop.Value is JArray)
                {
                    result[key] = prop.Value.ToString(Formatting.None);
                }
                else
                {
                    // A JSON null value becomes an empty string, so callers cannot tell it apart
                    // from "".
                    result[key] = prop.Value?.ToString() ?? "";
                }
            }
        }
        else if (jsonObject is JArray arr)
        {
            // A section that is an array or a plain value produces a single entry under the
            // section name itself.
            result[prefix] = arr.ToString(Formatting.None);
        }
        else
        {
            result[prefix] = jsonObject?.ToString() ?? "";
        }
    }

    /// <summary>
    /// Gets configuration JSON string by agent hash and key.
    /// </summary>
    /// <param name="agentHash">The agent hash to identify the agent configuration</param>
    /// <param name="configKey">The configuration key to retrieve</param>
    /// <returns>JSON string of configuration value, or "{}" if not found</returns>
    public static async Task<string> GetConfigurationByAgentHashAndKey(string agentHash, string configKey)
    {
        try
        {
            // First, get the agent configuration to retrieve CompanyId and SiteId
            var agentConfig = await HttpHelper.GetAgent(agentHash).ConfigureAwait(false);
            
            if (agentConfig == null)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError($"Agent configuration not found for hash: {agentHash}");
                return "{}";
            }

            // Both ids are needed to scope the remote lookup. An agent missing either one gets the
            // same "{}" result as an unknown agent.
            if (!agentConfig.CompanyId.HasValue || !agentConfig.SiteId.HasValue)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError($"Agent {agentHash} does not have valid CompanyId or SiteId");
                return "{}";
            }

            // Get configurations for the company and site
            var configurations = await ConfigurationHttpHelper.GetConfigurations(
                agentConfig.CompanyId.Value, 
                agentConfig.SiteId.Value).ConfigureAwait(false);

            if (configurations == null || configurations.Count == 0)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError(
                    $"No configurations found for CompanyId: {agentConfig.CompanyId.Value}, SiteId: {agentConfig.SiteId.Value}");
                return "{}";
            }

            // Find the specific configuration by key
            var matchingConfig = configurations.FirstOrDefault(c => 
                !string.IsNullOrEmpty(c.Key) && 
                c.Key.Equals(configKey, StringComparison.OrdinalIgnoreCase) && 
                c.IsActive);

            if (matchingConfig == null)
            {
                LoggingHelper<ConfigurationRootHelper>.LogError(
                    $"Configuration with key '{configKey}' not found for CompanyId: {agentConfig.CompanyId.Value}, SiteId: {agentConfig.SiteId.Value}");
                return "{}";
            }

            // Return the configuration value directly
            return !string.IsNullOrEmpty(matchingConfig.Value) ? matchingConfig.Value : "{}";
        }
        catch (Exception ex)
        {
            LoggingHelper<ConfigurationRootHelper>.LogError($"Error getting configuration by agent hash and key: {ex.Message}");
            // Network and other failures are logged and reported as "{}", so this method never
            // throws.
            return "{}";
        }
    }
}
