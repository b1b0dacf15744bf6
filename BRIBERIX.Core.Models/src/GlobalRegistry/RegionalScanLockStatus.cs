using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BRIBERIX.Core.Models.GlobalRegistry;

/// <summary>
/// Status of a regional scan lock used to prevent multiple agents from connecting to the same device
/// </summary>
public class RegionalScanLockStatus
{
    /// <summary>
    /// Whether a scan lock is currently active
    /// </summary>
    public bool IsLocked { get; set; }

    /// <summary>
    /// Hashed identifier of the device that has the lock
    /// </summary>
    public string? LockedByDeviceHash { get; set; }

    /// <summary>
    /// Hashed identifier of the agent that has the lock
    /// </summary>
    public string? LockedByAgentHash { get; set; }

    /// <summary>
    /// When the lock was acquired
    /// </summary>
    public DateTime? LockedAt { get; set; }

    /// <summary>
    /// When the lock will expire
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Type of lock (e.g., "RegionalScan")
    /// </summary>
    public string LockType { get; set; } = "RegionalScan";

    /// <summary>
    /// Duration of the lock in minutes
    /// </summary>
    public int DurationMinutes { get; set; }

    /// <summary>
    /// Additional metadata associated with the lock
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}

/// <summary>
/// Statistics for the global registry
/// </summary>
public class GlobalRegistryStats
{
    /// <summary>
    /// Total number of agents in the registry
    /// </summary>
    public int TotalAgents { get; set; }

    /// <summary>
    /// Number of currently online agents
    /// </summary>
    public int OnlineAgents { get; set; }

    /// <summary>
    /// Total number of networks
    /// </summary>
    public int TotalNetworks { get; set; }

    /// <summary>
    /// Number of currently active networks
    /// </summary>
    public int ActiveNetworks { get; set; }

    /// <summary>
    /// Total number of bridges
    /// </summary>
    public int TotalBridges { get; set; }

    /// <summary>
    /// Number of currently active bridges
    /// </summary>
    public int ActiveBridges { get; set; }

    /// <summary>
    /// When these stats were last updated
    /// </summary>
    public DateTime LastUpdated { get; set; }

    /// <summary>
    /// Average response time in milliseconds
    /// </summary>
    public double AverageResponseTime { get; set; }

    /// <summary>
    /// Average response time in milliseconds
    /// </summary>
    public double AverageResponseTimeMs { get; set; }

    /// <summary>
    /// Total number of messages processed
    /// </summary>
    public long TotalMessages { get; set; }

    /// <summary>
    /// Number of messages processed today
    /// </summary>
    public long MessagesProcessedToday { get; set; }

    /// <summary>
    /// Agent count by region
    /// </summary>
    public Dictionary<string, int> AgentsByRegion { get; set; } = new();

    /// <summary>
    /// Agent count by type
    /// </summary>
    public Dictionary<string, int> AgentsByType { get; set; } = new();
}

/// <summary>
/// Health status of the registry
/// </summary>
public class RegistryHealthStatus
{
    /// <summary>
    /// Whether the registry is healthy
    /// </summary>
    public bool IsHealthy { get; set; }

    /// <summary>
    /// Current status description
    /// </summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// When health was last checked
    /// </summary>
    public DateTime LastChecked { get; set; }

    /// <summary>
    /// Response time in milliseconds
    /// </summary>
    public double ResponseTimeMs { get; set; }

    /// <summary>
    /// Any issues detected
    /// </summary>
    public List<string> Issues { get; set; } = new();

    /// <summary>
    /// Additional health metrics
    /// </summary>
    public Dictionary<string, object> Metrics { get; set; } = new();

    /// <summary>
    /// Version of the registry service
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Service status by component
    /// </summary>
    public Dictionary<string, bool> ServiceStatus { get; set; } = new();
}

/// <summary>
/// Event arguments for registry error events
/// </summary>
public class RegistryErrorEventArgs : EventArgs
{
    /// <summary>
    /// The exception that occurred
    /// </summary>
    public Exception Exception { get; }

    /// <summary>
    /// The operation that was being performed when the error occurred
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// When the error occurred
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// Captures the failed operation together with the exception so event handlers can tell which
    /// registry call failed without parsing the exception message.
    /// </summary>
    public RegistryErrorEventArgs(Exception exception, string operation)
    {
        // Stored as passed; the constructor does no null check, so handlers should not assume
        // Exception is non-null.
        Exception = exception;
        Operation = operation;
        // Stamped in UTC at construction, so this is when the event args were created, not when
        // the exception was originally thrown.
        Timestamp = DateTime.UtcNow;
    }
}
