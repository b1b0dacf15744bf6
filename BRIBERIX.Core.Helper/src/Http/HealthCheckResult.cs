using System;

namespace BRIBERIX.Core.Helper.Http;


/// <summary>
/// Detailed result of a health check operation.
/// </summary>
public class HealthCheckResult
{
    /// <summary>
    /// Gets or sets whether the endpoint is healthy.
    /// </summary>
    public bool IsHealthy { get; set; }

    /// <summary>
    /// Gets or sets the HTTP status code returned.
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets the time taken for the health check.
    /// </summary>
    public TimeSpan ResponseTime { get; set; }

    /// <summary>
    /// Gets or sets the timestamp when the check was performed.
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Gets or sets the error message if the check failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Gets or sets the base address that was checked.
    /// </summary>
    public string BaseAddress { get; set; } = string.Empty;
}
