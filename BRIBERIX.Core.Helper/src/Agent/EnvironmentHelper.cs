using System;

namespace BRIBERIX.Core.Helper.Agent;

/// <summary>
/// Helper class for environment management operations
/// </summary>
public static class EnvironmentHelper
{
    /// <summary>
    /// Gets the current agent environment type
    /// </summary>
    public static AgentEnvironmentType CurrentEnvironment => AgentEnvironmentType.Development;

    /// <summary>
    /// Gets the current environment as a string
    /// </summary>
    public static string CurrentEnvironmentString => CurrentEnvironment.ToString();

    /// <summary>
    /// Determines if the current environment is development
    /// </summary>
    public static bool IsDevelopment => CurrentEnvironment == AgentEnvironmentType.Development;

    /// <summary>
    /// Determines if the current environment is production
    /// </summary>
    public static bool IsProduction => CurrentEnvironment == AgentEnvironmentType.Production;

    /// <summary>
    /// Validates if environments are compatible for service configuration
    /// </summary>
    /// <param name="environment1">First environment to compare</param>
    /// <param name="environment2">Second environment to compare</param>
    /// <returns>True if environments are compatible, false otherwise</returns>
    public static bool AreEnvironmentsCompatible(string environment1, string environment2)
    {
        // Null or empty counts as "Production", so ("", "production") is compatible but (null,
        // "Development") is not.
        var env1 = string.IsNullOrEmpty(environment1) ? "Production" : environment1;
        var env2 = string.IsNullOrEmpty(environment2) ? "Production" : environment2;

        // Case-insensitive comparison
        return env1.Equals(env2, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Validates if environments are compatible for service configuration
    /// </summary>
    /// <param name="environment1">First environment to compare</param>
    /// <param name="environment2">Second environment to compare</param>
    /// <returns>True if environments are compatible, false otherwise</returns>
    public static bool AreEnvironmentsCompatible(AgentEnvironmentType environment1, AgentEnvironmentType environment2)
    {
        // Enum values cannot be null, so there is no defaulting here and only identical values
        // match.
        return environment1 == environment2;
    }

}
