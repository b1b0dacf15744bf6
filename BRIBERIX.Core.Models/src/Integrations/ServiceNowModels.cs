/*
 * Maps ServiceNow REST JSON onto typed classes with Newtonsoft attributes: a generic envelope
 * holding a result or an error, a base record with the system id and timestamps, an incident
 * record built on it, and an exception that can keep the raw reply.
 */
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models.Integrations;

/// <summary>
/// ServiceNow API response wrapper
/// </summary>
public class ServiceNowResponse<T>
{
    /// <summary>
    /// T is chosen by the caller when deserializing; Result stays null when the reply has no
    /// "result" key.
    /// </summary>
    [JsonProperty("result")]
    public T? Result { get; set; }

    [JsonProperty("error")]
    public ServiceNowError? Error { get; set; }
}

/// <summary>
/// ServiceNow record base class
/// </summary>
public class ServiceNowRecord
{
    /// <summary>
    /// Inherited by ServiceNowIncident, so the sys_ keys of an incident reply fill these three
    /// members.
    /// </summary>
    [JsonProperty("sys_id")]
    public string? SysId { get; set; }

    [JsonProperty("sys_created_on")]
    public DateTime? SysCreatedOn { get; set; }

    [JsonProperty("sys_updated_on")]
    public DateTime? SysUpdatedOn { get; set; }
}

/// <summary>
/// ServiceNow Incident entity
/// </summary>
public class ServiceNowIncident : ServiceNowRecord
{
    [JsonProperty("number")]
    public string? Number { get; set; }

    [JsonProperty("short_description")]
    public string? ShortDescription { get; set; }

    [JsonProperty("description")]
    public string? Description { get; set; }

    [JsonProperty("state")]
    public string? State { get; set; }

    [JsonProperty("priority")]
    public string? Priority { get; set; }

    [JsonProperty("category")]
    public string? Category { get; set; }

    [JsonProperty("caller_id")]
    public string? CallerId { get; set; }

    [JsonProperty("assigned_to")]
    public string? AssignedTo { get; set; }
}

/// <summary>
/// ServiceNow exception
/// </summary>
public class ServiceNowException : Exception
{
    /// <summary>
    /// Set only by the constructor that takes responseContent; otherwise null.
    /// </summary>
    public string? ResponseContent { get; }

    public ServiceNowException(string message) : base(message)
    {
    }

    public ServiceNowException(string message, string? responseContent) : base(message)
    {
        ResponseContent = responseContent;
    }

    public ServiceNowException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// ServiceNow error body, returned under "error" instead of a result
/// </summary>
public class ServiceNowError
{
}
