/*
 * Maps SAP OData JSON for materials and purchase orders onto typed classes through Newtonsoft
 * attributes, and defines an exception that can carry a raw response body. Each JsonProperty names
 * the JSON key, so a C# name can differ from the wire name without changing what is read or
 * written. Nullable properties stay null when a key is absent, while the bool flags fall back to
 * false.
 */
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models.Integrations;

/// <summary>
/// SAP Material entity
/// </summary>
public class SAPMaterial : SAPODataEntity
{
    /// <summary>
    /// The JSON key is "Material"; renaming the property keeps the mapping, but changing this
    /// string changes which key is read and written.
    /// </summary>
    [JsonProperty("Material")]
    public string? MaterialNumber { get; set; }

    [JsonProperty("MaterialType")]
    public string? MaterialType { get; set; }

    [JsonProperty("MaterialGroup")]
    public string? MaterialGroup { get; set; }

    /// <summary>
    /// Read from "MaterialBaseUnit"; the shorter C# name does not affect the wire format.
    /// </summary>
    [JsonProperty("MaterialBaseUnit")]
    public string? BaseUnit { get; set; }

    [JsonProperty("MaterialDescription")]
    public string? Description { get; set; }

    /// <summary>
    /// Weights and volume are decimal? so a missing value stays distinct from zero; their unit
    /// codes arrive as separate strings.
    /// </summary>
    [JsonProperty("NetWeight")]
    public decimal? NetWeight { get; set; }

    [JsonProperty("WeightUnit")]
    public string? WeightUnit { get; set; }

    [JsonProperty("GrossWeight")]
    public decimal? GrossWeight { get; set; }

    [JsonProperty("VolumeUnit")]
    public string? VolumeUnit { get; set; }

    [JsonProperty("MaterialVolume")]
    public decimal? Volume { get; set; }

    [JsonProperty("CreationDate")]
    public DateTime? CreationDate { get; set; }

    [JsonProperty("CreatedByUser")]
    public string? CreatedByUser { get; set; }

    [JsonProperty("LastChangeDate")]
    public DateTime? LastChangeDate { get; set; }

    [JsonProperty("LastChangedByUser")]
    public string? LastChangedByUser { get; set; }

    /// <summary>
    /// Non-nullable, so a payload without this key leaves it false rather than null.
    /// </summary>
    [JsonProperty("IsMarkedForDeletion")]
    public bool IsMarkedForDeletion { get; set; }

    [JsonProperty("CrossPlantStatus")]
    public string? CrossPlantStatus { get; set; }

    [JsonProperty("CrossPlantStatusValidityDate")]
    public DateTime? CrossPlantStatusValidityDate { get; set; }
}

/// <summary>
/// SAP Purchase Order entity
/// </summary>
public class SAPPurchaseOrder : SAPODataEntity
{
    /// <summary>
    /// Mapped from the "PurchaseOrder" key; as with the other renamed members here, the attribute
    /// string, not the property name, fixes the JSON field.
    /// </summary>
    [JsonProperty("PurchaseOrder")]
    public string? PurchaseOrderNumber { get; set; }

    [JsonProperty("PurchaseOrderType")]
    public string? PurchaseOrderType { get; set; }

    [JsonProperty("PurchaseOrderSubtype")]
    public string? PurchaseOrderSubtype { get; set; }

    [JsonProperty("PurchasingDocumentOrigin")]
    public string? DocumentOrigin { get; set; }

    [JsonProperty("CreatedByUser")]
    public string? CreatedByUser { get; set; }

    [JsonProperty("CreationDate")]
    public DateTime? CreationDate { get; set; }

    [JsonProperty("PurchaseOrderDate")]
    public DateTime? PurchaseOrderDate { get; set; }

    [JsonProperty("Language")]
    public string? Language { get; set; }

    [JsonProperty("Supplier")]
    public string? Supplier { get; set; }

    [JsonProperty("ManualSupplierAddressID")]
    public string? ManualSupplierAddressID { get; set; }

    [JsonProperty("PurchasingOrganization")]
    public string? PurchasingOrganization { get; set; }

    [JsonProperty("PurchasingGroup")]
    public string? PurchasingGroup { get; set; }

    [JsonProperty("CompanyCode")]
    public string? CompanyCode { get; set; }

    [JsonProperty("DocumentCurrency")]
    public string? DocumentCurrency { get; set; }

    [JsonProperty("ValidityStartDate")]
    public DateTime? ValidityStartDate { get; set; }

    [JsonProperty("ValidityEndDate")]
    public DateTime? ValidityEndDate { get; set; }

    [JsonProperty("SupplierRespSalesPersonName")]
    public string? SupplierSalesPersonName { get; set; }

    [JsonProperty("SupplierPhoneNumber")]
    public string? SupplierPhoneNumber { get; set; }

    [JsonProperty("SupplyingPlant")]
    public string? SupplyingPlant { get; set; }

    [JsonProperty("IncotermsClassification")]
    public string? IncotermsClassification { get; set; }

    [JsonProperty("IncotermsTransferLocation")]
    public string? IncotermsTransferLocation { get; set; }

    [JsonProperty("IncotermsLocation1")]
    public string? IncotermsLocation1 { get; set; }

    [JsonProperty("IncotermsLocation2")]
    public string? IncotermsLocation2 { get; set; }

    /// <summary>
    /// These two flags are plain bools and default to false when their keys are missing, so false
    /// cannot be told apart from absent.
    /// </summary>
    [JsonProperty("IsIntrastatReportingRelevant")]
    public bool IsIntrastatReportingRelevant { get; set; }

    [JsonProperty("IsIntrastatReportingExcluded")]
    public bool IsIntrastatReportingExcluded { get; set; }

    [JsonProperty("PricingProcedure")]
    public string? PricingProcedure { get; set; }

    [JsonProperty("ReleaseCode")]
    public string? ReleaseCode { get; set; }

    [JsonProperty("PurchaseOrderReason")]
    public string? PurchaseOrderReason { get; set; }
}

/// <summary>
/// SAP OData exception
/// </summary>
public class SAPODataException : Exception
{
    /// <summary>
    /// Filled only by the two-argument constructor that takes a string; the other constructors
    /// leave it null, so callers must check it before use.
    /// </summary>
    public string? ResponseContent { get; }

    public SAPODataException(string message) : base(message)
    {
    }

    /// <summary>
    /// Use this form when a reply body is available; the body itself may still be null.
    /// </summary>
    public SAPODataException(string message, string? responseContent) : base(message)
    {
        ResponseContent = responseContent;
    }

    /// <summary>
    /// Keeps the cause as InnerException, with no response body recorded.
    /// </summary>
    public SAPODataException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
