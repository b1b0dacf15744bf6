/*
 * Newtonsoft.Json shapes for SAP OData version 2 JSON, where every payload is wrapped in a "d"
 * member. SAPODataResponse unwraps it into a results list with an optional next link and count,
 * and SAPODataSingleResponse unwraps it into one entity. Failures come back as a separate error
 * document that nests a code, a language-tagged message and inner details down to resolution
 * hints. Business partner and sales order entities extend SAPODataEntity, so each record also
 * keeps its __metadata block. The classes only carry data; paging, error detection and conversion
 * belong to whoever deserializes them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models.Integrations
{
    /// <summary>
    /// SAP OData response wrapper for collections
    /// </summary>
    public class SAPODataResponse<T>
    {
        /// <summary>
        /// Null when the body has no "d" member, for example when an error document came back
        /// instead, so check it before reading Data.Results.
        /// </summary>
        [JsonProperty("d")]
        public SAPODataResult<T>? Data { get; set; }
    }

    /// <summary>
    /// SAP OData result container
    /// </summary>
    public class SAPODataResult<T>
    {
        /// <summary>
        /// An empty list, not null, when results is absent.
        /// </summary>
        [JsonProperty("results")]
        public List<T> Results { get; set; } = new();
        
        /// <summary>
        /// Holds the __next URL of the next page when the service pages on the server side. Null
        /// means no further page was announced.
        /// </summary>
        [JsonProperty("__next")]
        public string? NextLink { get; set; }
        
        /// <summary>
        /// __count is held as text, so "42" must be parsed to 42 before use. It stays null when the
        /// payload has no __count.
        /// </summary>
        [JsonProperty("__count")]
        public string? Count { get; set; }
    }

    /// <summary>
    /// SAP OData response wrapper for single items
    /// </summary>
    public class SAPODataSingleResponse<T>
    {
        /// <summary>
        /// With an unconstrained T, the T? mark adds nullability only for reference types. For a
        /// value type T, a missing "d" yields default(T) rather than null.
        /// </summary>
        [JsonProperty("d")]
        public T? Data { get; set; }
    }

    /// <summary>
    /// SAP OData error response
    /// </summary>
    public class SAPODataError
    {
        /// <summary>
        /// Deserialize an error body into this type. The readable text is at Error.Message.Value,
        /// and any step along that path may be null.
        /// </summary>
        [JsonProperty("error")]
        public SAPODataErrorDetail? Error { get; set; }
    }

    /// <summary>
    /// SAP OData error details
    /// </summary>
    public class SAPODataErrorDetail
    {
        [JsonProperty("code")]
        public string? Code { get; set; }
        
        [JsonProperty("message")]
        public SAPODataErrorMessage? Message { get; set; }
        
        [JsonProperty("innererror")]
        public SAPODataInnerError? InnerError { get; set; }
    }

    /// <summary>
    /// SAP OData error message
    /// </summary>
    public class SAPODataErrorMessage
    {
        [JsonProperty("lang")]
        public string? Language { get; set; }
        
        [JsonProperty("value")]
        public string? Value { get; set; }
    }

    /// <summary>
    /// SAP OData inner error details
    /// </summary>
    public class SAPODataInnerError
    {
        [JsonProperty("application")]
        public SAPODataApplication? Application { get; set; }
        
        [JsonProperty("transactionid")]
        public string? TransactionId { get; set; }
        
        /// <summary>
        /// Timestamp is kept as a string and is not parsed to DateTime.
        /// </summary>
        [JsonProperty("timestamp")]
        public string? Timestamp { get; set; }
        
        [JsonProperty("Error_Resolution")]
        public SAPODataErrorResolution? ErrorResolution { get; set; }
    }

    /// <summary>
    /// SAP OData application details
    /// </summary>
    public class SAPODataApplication
    {
        [JsonProperty("component_id")]
        public string? ComponentId { get; set; }
        
        [JsonProperty("service_namespace")]
        public string? ServiceNamespace { get; set; }
        
        [JsonProperty("service_id")]
        public string? ServiceId { get; set; }
        
        [JsonProperty("service_version")]
        public string? ServiceVersion { get; set; }
    }

    /// <summary>
    /// SAP OData error resolution
    /// </summary>
    public class SAPODataErrorResolution
    {
        [JsonProperty("SAP_Transaction")]
        public string? SAPTransaction { get; set; }
        
        [JsonProperty("SAP_Note")]
        public string? SAPNote { get; set; }
    }

    /// <summary>
    /// Base SAP OData entity
    /// </summary>
    public class SAPODataEntity
    {
        /// <summary>
        /// Every entity subclass inherits this, so the __metadata block (id, uri, type, etag) is
        /// kept alongside the business fields.
        /// </summary>
        [JsonProperty("__metadata")]
        public SAPODataMetadata? Metadata { get; set; }
    }

    /// <summary>
    /// SAP OData metadata
    /// </summary>
    public class SAPODataMetadata
    {
        [JsonProperty("id")]
        public string? Id { get; set; }
        
        [JsonProperty("uri")]
        public string? Uri { get; set; }
        
        [JsonProperty("type")]
        public string? Type { get; set; }
        
        /// <summary>
        /// ETag is stored as sent; the model neither compares it nor sends it.
        /// </summary>
        [JsonProperty("etag")]
        public string? ETag { get; set; }
    }

    /// <summary>
    /// SAP Business Partner entity
    /// </summary>
    public class SAPBusinessPartner : SAPODataEntity
    {
        /// <summary>
        /// BusinessPartnerNumber maps to the BusinessPartner key. The C# name differs from the wire
        /// name, so search by the JsonProperty string when tracing payloads.
        /// </summary>
        [JsonProperty("BusinessPartner")]
        public string? BusinessPartnerNumber { get; set; }
        
        [JsonProperty("BusinessPartnerCategory")]
        public string? Category { get; set; }
        
        [JsonProperty("BusinessPartnerGrouping")]
        public string? Grouping { get; set; }
        
        [JsonProperty("BusinessPartnerName")]
        public string? Name { get; set; }
        
        [JsonProperty("BusinessPartnerFullName")]
        public string? FullName { get; set; }
        
        [JsonProperty("FirstName")]
        public string? FirstName { get; set; }
        
        [JsonProperty("LastName")]
        public string? LastName { get; set; }
        
        [JsonProperty("OrganizationBPName1")]
        public string? OrganizationName1 { get; set; }
        
        [JsonProperty("OrganizationBPName2")]
        public string? OrganizationName2 { get; set; }
        
        [JsonProperty("SearchTerm1")]
        public string? SearchTerm1 { get; set; }
        
        /// <summary>
        /// Dates pass through Newtonsoft's default date handling, which reads both ISO 8601 strings
        /// and the /Date(milliseconds)/ form. A missing key stays null.
        /// </summary>
        [JsonProperty("CreationDate")]
        public DateTime? CreationDate { get; set; }
        
        [JsonProperty("CreatedByUser")]
        public string? CreatedByUser { get; set; }
        
        [JsonProperty("LastChangeDate")]
        public DateTime? LastChangeDate { get; set; }
        
        [JsonProperty("LastChangedByUser")]
        public string? LastChangedByUser { get; set; }
        
        /// <summary>
        /// This bool is not nullable, so an absent IsBlocked reads as false, meaning not blocked.
        /// </summary>
        [JsonProperty("IsBlocked")]
        public bool IsBlocked { get; set; }
    }

    /// <summary>
    /// SAP Sales Order entity
    /// </summary>
    public class SAPSalesOrder : SAPODataEntity
    {
        /// <summary>
        /// Several properties use C# names that differ from their keys: SalesOrderNumber,
        /// DocumentReason and ProcessingType map to SalesOrder, SDDocumentReason and
        /// SalesOrderProcessingType.
        /// </summary>
        [JsonProperty("SalesOrder")]
        public string? SalesOrderNumber { get; set; }
        
        [JsonProperty("SalesOrderType")]
        public string? SalesOrderType { get; set; }
        
        [JsonProperty("SalesOrganization")]
        public string? SalesOrganization { get; set; }
        
        [JsonProperty("DistributionChannel")]
        public string? DistributionChannel { get; set; }
        
        [JsonProperty("Division")]
        public string? Division { get; set; }
        
        [JsonProperty("SoldToParty")]
        public string? SoldToParty { get; set; }
        
        [JsonProperty("CreationDate")]
        public DateTime? CreationDate { get; set; }
        
        [JsonProperty("CreatedByUser")]
        public string? CreatedByUser { get; set; }
        
        [JsonProperty("LastChangeDate")]
        public DateTime? LastChangeDate { get; set; }
        
        [JsonProperty("SalesOrderDate")]
        public DateTime? SalesOrderDate { get; set; }
        
        [JsonProperty("PricingDate")]
        public DateTime? PricingDate { get; set; }
        
        [JsonProperty("RequestedDeliveryDate")]
        public DateTime? RequestedDeliveryDate { get; set; }
        
        [JsonProperty("ShippingCondition")]
        public string? ShippingCondition { get; set; }
        
        /// <summary>
        /// Not nullable, so false when the key is missing.
        /// </summary>
        [JsonProperty("CompleteDeliveryIsDefined")]
        public bool CompleteDeliveryIsDefined { get; set; }
        
        /// <summary>
        /// TotalNetAmount is a nullable decimal with no currency of its own, so pair it with
        /// TransactionCurrency.
        /// </summary>
        [JsonProperty("TotalNetAmount")]
        public decimal? TotalNetAmount { get; set; }
        
        [JsonProperty("TransactionCurrency")]
        public string? TransactionCurrency { get; set; }
        
        [JsonProperty("SDDocumentReason")]
        public string? DocumentReason { get; set; }
        
        [JsonProperty("PricingProcedure")]
        public string? PricingProcedure { get; set; }
        
        [JsonProperty("CustomerPurchaseOrderType")]
        public string? CustomerPurchaseOrderType { get; set; }
        
        [JsonProperty("CustomerPurchaseOrderDate")]
        public DateTime? CustomerPurchaseOrderDate { get; set; }
        
        [JsonProperty("SalesOrderProcessingType")]
        public string? ProcessingType { get; set; }
    }
}
