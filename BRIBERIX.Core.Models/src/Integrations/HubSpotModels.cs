/*
 * Typed views over HubSpot CRM API JSON for Newtonsoft.Json. HubSpotResponse wraps a page of
 * results with cursor paging. The ticket, contact, company and deal types each extend
 * HubSpotObject, whose fixed fields map directly while all CRM fields live in one string-to-string
 * Properties dictionary. Each typed property reads and writes one key of that dictionary through
 * GetProperty and SetProperty, so the dictionary is the only state and the typed properties are
 * aliases for its entries. HubSpotException carries an error message and, optionally, the raw
 * response body.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models.Integrations
{
    /// <summary>
    /// HubSpot API response wrapper
    /// </summary>
    public class HubSpotResponse<T>
    {
        [JsonProperty("paging")]
        public HubSpotPaging? Paging { get; set; }
        
        /// <summary>
        /// Results starts empty, so a response without results gives an empty list rather than
        /// null.
        /// </summary>
        [JsonProperty("results")]
        public List<T> Results { get; set; } = new();
    }

    /// <summary>
    /// HubSpot pagination information
    /// </summary>
    public class HubSpotPaging
    {
        /// <summary>
        /// Next stays null when the response has no paging.next. Its After value is the cursor to
        /// send for the following page.
        /// </summary>
        [JsonProperty("next")]
        public HubSpotPagingInfo? Next { get; set; }
        
        [JsonProperty("prev")]
        public HubSpotPagingInfo? Prev { get; set; }
    }

    /// <summary>
    /// HubSpot paging details
    /// </summary>
    public class HubSpotPagingInfo
    {
        [JsonProperty("after")]
        public string? After { get; set; }
        
        [JsonProperty("link")]
        public string? Link { get; set; }
    }

    /// <summary>
    /// Base HubSpot object
    /// </summary>
    public class HubSpotObject
    {
        /// <summary>
        /// Id is a non-nullable string with no initializer, so it is null until it is set or
        /// deserialized.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }
        
        [JsonProperty("updatedAt")]
        public DateTime UpdatedAt { get; set; }
        
        [JsonProperty("archived")]
        public bool Archived { get; set; }

        /// <summary>
        /// All CRM fields are held here as strings, numbers and dates included. The reader of the
        /// typed properties has to parse them.
        /// </summary>
        [JsonProperty("properties")]
        public Dictionary<string, string?> Properties { get; set; } = new();
        
        /// <summary>
        /// Get a property value by name
        /// </summary>
        protected string? GetProperty(string propertyName)
        {
            // Returns null both when the key is missing and when it is present with a null value,
            // so callers cannot tell the two apart.
            return Properties.TryGetValue(propertyName, out string? value) ? value : null;
        }
        
        /// <summary>
        /// Set a property value by name
        /// </summary>
        protected void SetProperty(string propertyName, string? value)
        {
            // Setting null removes the key instead of storing null. For example, Title = null
            // drops "subject" from Properties so it is not sent at all, while Title = "Scale
            // fault" stores Properties["subject"] = "Scale fault".
            if (value != null)
                Properties[propertyName] = value;
            else
                Properties.Remove(propertyName);
        }
    }

    /// <summary>
    /// HubSpot Ticket model
    /// </summary>
    public class HubSpotTicket : HubSpotObject
    {
        public string? Title
        {
            // Title and Description are aliases for the subject and content properties, so the C#
            // name differs from the key on the wire.
            get => GetProperty("subject");
            set => SetProperty("subject", value);
        }
        
        public string? Description
        {
            get => GetProperty("content");
            set => SetProperty("content", value);
        }
        
        public string? Status
        {
            // Status has no property of its own: it reads and writes the pipeline stage key, so
            // setting it changes the ticket's stage.
            get => GetProperty("hs_pipeline_stage");
            set => SetProperty("hs_pipeline_stage", value);
        }
        
        public string? Priority
        {
            get => GetProperty("hs_ticket_priority");
            set => SetProperty("hs_ticket_priority", value);
        }
        
        public string? Category
        {
            get => GetProperty("hs_ticket_category");
            set => SetProperty("hs_ticket_category", value);
        }
        
        public string? Pipeline
        {
            get => GetProperty("hs_pipeline");
            set => SetProperty("hs_pipeline", value);
        }
        
        public string? Source
        {
            get => GetProperty("source_type");
            set => SetProperty("source_type", value);
        }
    }

    /// <summary>
    /// HubSpot Contact model
    /// </summary>
    public class HubSpotContact : HubSpotObject
    {
        public string? Email
        {
            get => GetProperty("email");
            set => SetProperty("email", value);
        }
        
        public string? FirstName
        {
            get => GetProperty("firstname");
            set => SetProperty("firstname", value);
        }
        
        public string? LastName
        {
            get => GetProperty("lastname");
            set => SetProperty("lastname", value);
        }
        
        public string? Phone
        {
            get => GetProperty("phone");
            set => SetProperty("phone", value);
        }
        
        public string? Company
        {
            get => GetProperty("company");
            set => SetProperty("company", value);
        }
        
        public string? LifecycleStage
        {
            get => GetProperty("lifecyclestage");
            set => SetProperty("lifecyclestage", value);
        }
    }

    /// <summary>
    /// HubSpot Company model
    /// </summary>
    public class HubSpotCompany : HubSpotObject
    {
        public string? Name
        {
            get => GetProperty("name");
            set => SetProperty("name", value);
        }
        
        public string? Domain
        {
            get => GetProperty("domain");
            set => SetProperty("domain", value);
        }
        
        public string? Industry
        {
            get => GetProperty("industry");
            set => SetProperty("industry", value);
        }
        
        public string? Phone
        {
            get => GetProperty("phone");
            set => SetProperty("phone", value);
        }
        
        public string? City
        {
            get => GetProperty("city");
            set => SetProperty("city", value);
        }
        
        public string? State
        {
            get => GetProperty("state");
            set => SetProperty("state", value);
        }
    }

    /// <summary>
    /// HubSpot Deal model
    /// </summary>
    public class HubSpotDeal : HubSpotObject
    {
        public string? DealName
        {
            get => GetProperty("dealname");
            set => SetProperty("dealname", value);
        }
        
        public string? DealStage
        {
            get => GetProperty("dealstage");
            set => SetProperty("dealstage", value);
        }
        
        /// <summary>
        /// Amount and CloseDate stay strings, so a value such as "1500.00" must be parsed by the
        /// caller before any arithmetic.
        /// </summary>
        public string? Amount
        {
            get => GetProperty("amount");
            set => SetProperty("amount", value);
        }
        
        public string? Pipeline
        {
            get => GetProperty("pipeline");
            set => SetProperty("pipeline", value);
        }
        
        public string? CloseDate
        {
            get => GetProperty("closedate");
            set => SetProperty("closedate", value);
        }
    }
    
    /// <summary>
    /// HubSpot API Exception
    /// </summary>
    public class HubSpotException : Exception
    {
        /// <summary>
        /// Null when the exception is built with either constructor that takes no response content.
        /// </summary>
        public string ResponseContent { get; }

        public HubSpotException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the raw response body so callers can look at the service's error text beyond the
        /// message.
        /// </summary>
        public HubSpotException(string message, string responseContent) : base(message)
        {
            ResponseContent = responseContent;
        }

        public HubSpotException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
