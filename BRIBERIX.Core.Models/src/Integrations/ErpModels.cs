/*
 * Plain data classes that Newtonsoft.Json maps to and from the snake_case JSON of the Valnelin
 * ERP. Each JsonProperty attribute fixes the wire name, so C# property names can change without
 * touching the payload. Customer, vehicle, material and scale records extend ValnelinEntity and
 * nest the small address and insurance types, while the attachment, report and bulk request types
 * stand alone. The classes hold no logic, so any validation, unit handling or defaulting beyond
 * the initializers shown here happens in the code that fills or reads them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models.Integrations
{
    /// <summary>
    /// Valnelin ERP Customer model
    /// </summary>
    public class ValnelinCustomer : ValnelinEntity
    {
        /// <summary>
        /// The string in each JsonProperty is the exact key in the ERP payload. If it no longer
        /// matches, Newtonsoft ignores the unknown key by default and leaves the property at its
        /// default, with no error.
        /// </summary>
        [JsonProperty("customer_code")]
        public string? CustomerCode { get; set; }
        
        [JsonProperty("customer_name")]
        public string? CustomerName { get; set; }
        
        [JsonProperty("company_name")]
        public string? CompanyName { get; set; }
        
        [JsonProperty("contact_person")]
        public string? ContactPerson { get; set; }
        
        [JsonProperty("email")]
        public string? Email { get; set; }
        
        [JsonProperty("phone")]
        public string? Phone { get; set; }
        
        [JsonProperty("mobile")]
        public string? Mobile { get; set; }
        
        [JsonProperty("fax")]
        public string? Fax { get; set; }
        
        /// <summary>
        /// Address and BillingAddress share the ValnelinAddress type but are separate objects, so a
        /// payload that sends only address leaves BillingAddress null rather than copying it.
        /// </summary>
        [JsonProperty("address")]
        public ValnelinAddress? Address { get; set; }
        
        [JsonProperty("billing_address")]
        public ValnelinAddress? BillingAddress { get; set; }
        
        [JsonProperty("tax_id")]
        public string? TaxId { get; set; }
        
        /// <summary>
        /// Money and rate fields use decimal? so a missing key stays null instead of 0, and values
        /// such as 0.1 are held exactly rather than as binary floating point.
        /// </summary>
        [JsonProperty("credit_limit")]
        public decimal? CreditLimit { get; set; }
        
        [JsonProperty("payment_terms")]
        public string? PaymentTerms { get; set; }
        
        [JsonProperty("discount_rate")]
        public decimal? DiscountRate { get; set; }
        
        /// <summary>
        /// This bool is not nullable, so a payload without is_active leaves it false and an omitted
        /// flag reads as inactive.
        /// </summary>
        [JsonProperty("is_active")]
        public bool IsActive { get; set; }
        
        [JsonProperty("customer_type")]
        public string? CustomerType { get; set; }
        
        /// <summary>
        /// Starts as an empty dictionary, so a payload without custom_fields leaves it empty rather
        /// than null. Values come in as Newtonsoft's types for untyped data: for example {"zone":
        /// 3} gives a long 3 and a nested object gives a JObject, so readers must cast by those
        /// types.
        /// </summary>
        [JsonProperty("custom_fields")]
        public Dictionary<string, object?>? CustomFields { get; set; } = new();
    }

    /// <summary>
    /// Valnelin ERP Vehicle model
    /// </summary>
    public class ValnelinVehicle : ValnelinEntity
    {
        [JsonProperty("vehicle_code")]
        public string? VehicleCode { get; set; }
        
        [JsonProperty("license_plate")]
        public string? LicensePlate { get; set; }
        
        [JsonProperty("vehicle_type")]
        public string? VehicleType { get; set; }
        
        [JsonProperty("make")]
        public string? Make { get; set; }
        
        [JsonProperty("model")]
        public string? Model { get; set; }
        
        [JsonProperty("year")]
        public int? Year { get; set; }
        
        [JsonProperty("color")]
        public string? Color { get; set; }
        
        [JsonProperty("vin")]
        public string? VIN { get; set; }
        
        /// <summary>
        /// TareWeight and MaxCapacity are plain numbers, and WeightUnit is a separate free-text
        /// string. The model does no unit conversion, so check that units match before comparing
        /// weights.
        /// </summary>
        [JsonProperty("tare_weight")]
        public decimal? TareWeight { get; set; }
        
        [JsonProperty("max_capacity")]
        public decimal? MaxCapacity { get; set; }
        
        [JsonProperty("weight_unit")]
        public string? WeightUnit { get; set; }
        
        [JsonProperty("owner_id")]
        public string? OwnerId { get; set; }
        
        [JsonProperty("owner_name")]
        public string? OwnerName { get; set; }
        
        [JsonProperty("driver_id")]
        public string? DriverId { get; set; }
        
        [JsonProperty("driver_name")]
        public string? DriverName { get; set; }
        
        [JsonProperty("is_active")]
        public bool IsActive { get; set; }
        
        /// <summary>
        /// Dates go through Newtonsoft's default handling into DateTime?. A missing key stays null,
        /// so expiry checks have to treat null as unknown rather than as expired.
        /// </summary>
        [JsonProperty("registration_date")]
        public DateTime? RegistrationDate { get; set; }
        
        [JsonProperty("expiry_date")]
        public DateTime? ExpiryDate { get; set; }
        
        /// <summary>
        /// Null when the payload omits insurance_info.
        /// </summary>
        [JsonProperty("insurance_info")]
        public ValnelinInsuranceInfo? InsuranceInfo { get; set; }
        
        [JsonProperty("custom_fields")]
        public Dictionary<string, object?>? CustomFields { get; set; } = new();
    }

    /// <summary>
    /// Valnelin ERP Material model
    /// </summary>
    public class ValnelinMaterial : ValnelinEntity
    {
        [JsonProperty("material_code")]
        public string? MaterialCode { get; set; }
        
        [JsonProperty("material_name")]
        public string? MaterialName { get; set; }
        
        [JsonProperty("description")]
        public string? Description { get; set; }
        
        [JsonProperty("category")]
        public string? Category { get; set; }
        
        [JsonProperty("subcategory")]
        public string? Subcategory { get; set; }
        
        [JsonProperty("unit_of_measure")]
        public string? UnitOfMeasure { get; set; }
        
        /// <summary>
        /// Density and UnitPrice are nullable decimals. UnitPrice has no currency of its own, so
        /// read it together with Currency.
        /// </summary>
        [JsonProperty("density")]
        public decimal? Density { get; set; }

        [JsonProperty("unit_price")]
        public decimal? UnitPrice { get; set; }

        [JsonProperty("currency")]
        public string? Currency { get; set; }

        /// <summary>
        /// Defaults to false when absent, whether or not HazardClass holds a value.
        /// </summary>
        [JsonProperty("is_hazardous")]
        public bool IsHazardous { get; set; }

        [JsonProperty("hazard_class")]
        public string? HazardClass { get; set; }

        [JsonProperty("storage_requirements")]
        public string? StorageRequirements { get; set; }

        [JsonProperty("supplier_id")]
        public string? SupplierId { get; set; }

        [JsonProperty("supplier_name")]
        public string? SupplierName { get; set; }

        [JsonProperty("is_active")]
        public bool IsActive { get; set; }

        [JsonProperty("custom_fields")]
        public Dictionary<string, object?>? CustomFields { get; set; } = new();
    }

    /// <summary>
    /// Valnelin ERP Scale model
    /// </summary>
    public class ValnelinScale : ValnelinEntity
    {
        [JsonProperty("scale_code")]
        public string? ScaleCode { get; set; }

        [JsonProperty("scale_name")]
        public string? ScaleName { get; set; }

        [JsonProperty("scale_type")]
        public string? ScaleType { get; set; }

        [JsonProperty("location")]
        public string? Location { get; set; }

        [JsonProperty("site_id")]
        public string? SiteId { get; set; }

        [JsonProperty("site_name")]
        public string? SiteName { get; set; }

        /// <summary>
        /// MinCapacity, MaxCapacity and Precision are kept as independent nullable values. The
        /// class does not relate them to each other or to WeightUnit.
        /// </summary>
        [JsonProperty("max_capacity")]
        public decimal? MaxCapacity { get; set; }

        [JsonProperty("min_capacity")]
        public decimal? MinCapacity { get; set; }

        [JsonProperty("precision")]
        public decimal? Precision { get; set; }

        [JsonProperty("weight_unit")]
        public string? WeightUnit { get; set; }

        [JsonProperty("manufacturer")]
        public string? Manufacturer { get; set; }

        [JsonProperty("model")]
        public string? Model { get; set; }

        [JsonProperty("serial_number")]
        public string? SerialNumber { get; set; }

        /// <summary>
        /// Calibration and maintenance dates are stored as sent; nothing here derives
        /// NextCalibrationDate from CalibrationDate.
        /// </summary>
        [JsonProperty("calibration_date")]
        public DateTime? CalibrationDate { get; set; }

        [JsonProperty("next_calibration_date")]
        public DateTime? NextCalibrationDate { get; set; }

        [JsonProperty("is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// IsOnline and IsActive are separate flags, and each is false when its key is missing.
        /// </summary>
        [JsonProperty("is_online")]
        public bool IsOnline { get; set; }

        [JsonProperty("last_maintenance")]
        public DateTime? LastMaintenance { get; set; }

        [JsonProperty("custom_fields")]
        public Dictionary<string, object?>? CustomFields { get; set; } = new();
    }

    /// <summary>
    /// Valnelin ERP Address model
    /// </summary>
    public class ValnelinAddress
    {
        [JsonProperty("street")]
        public string? Street { get; set; }

        [JsonProperty("city")]
        public string? City { get; set; }

        [JsonProperty("state")]
        public string? State { get; set; }

        [JsonProperty("postal_code")]
        public string? PostalCode { get; set; }

        [JsonProperty("country")]
        public string? Country { get; set; }

        /// <summary>
        /// Coordinates as decimal? keep the digits sent: 51.507351 stays exactly that instead of a
        /// nearby double.
        /// </summary>
        [JsonProperty("latitude")]
        public decimal? Latitude { get; set; }

        [JsonProperty("longitude")]
        public decimal? Longitude { get; set; }
    }

    /// <summary>
    /// Valnelin ERP Insurance Information model
    /// </summary>
    public class ValnelinInsuranceInfo
    {
        [JsonProperty("provider")]
        public string? Provider { get; set; }

        [JsonProperty("policy_number")]
        public string? PolicyNumber { get; set; }

        [JsonProperty("expiry_date")]
        public DateTime? ExpiryDate { get; set; }

        [JsonProperty("coverage_amount")]
        public decimal? CoverageAmount { get; set; }
    }

    /// <summary>
    /// Valnelin ERP Attachment model
    /// </summary>
    public class ValnelinAttachment
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("filename")]
        public string? Filename { get; set; }

        [JsonProperty("file_type")]
        public string? FileType { get; set; }

        /// <summary>
        /// This long is not nullable, so an absent file_size reads as 0 and can't be told apart
        /// from an empty file.
        /// </summary>
        [JsonProperty("file_size")]
        public long FileSize { get; set; }

        [JsonProperty("url")]
        public string? Url { get; set; }

        [JsonProperty("uploaded_at")]
        public DateTime? UploadedAt { get; set; }

        [JsonProperty("uploaded_by")]
        public string? UploadedBy { get; set; }
    }

    /// <summary>
    /// Valnelin ERP Report Request model
    /// </summary>
    public class ValnelinReportRequest
    {
        [JsonProperty("report_type")]
        public string? ReportType { get; set; }

        [JsonProperty("start_date")]
        public DateTime? StartDate { get; set; }

        [JsonProperty("end_date")]
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Filters starts empty, so it serializes as {} rather than null. Its keys and values pass
        /// to the ERP as written, with Newtonsoft choosing JSON types from the runtime values.
        /// </summary>
        [JsonProperty("filters")]
        public Dictionary<string, object?> Filters { get; set; } = new();

        /// <summary>
        /// When the caller sets nothing, the defaults are format "json" and include_details true.
        /// </summary>
        [JsonProperty("format")]
        public string Format { get; set; } = "json";

        [JsonProperty("include_details")]
        public bool IncludeDetails { get; set; } = true;
    }

    /// <summary>
    /// Valnelin ERP Bulk Operation Request model
    /// </summary>
    public class ValnelinBulkRequest<T>
    {
        /// <summary>
        /// Operation is a free string, and the class does not restrict it to any set of values.
        /// </summary>
        [JsonProperty("operation")]
        public string? Operation { get; set; }

        /// <summary>
        /// Each item in Data is serialized with its own type's JsonProperty names. For example, a
        /// ValnelinBulkRequest&lt;ValnelinCustomer&gt; holding one customer whose CustomerCode is
        /// "C1" yields "data":[{"customer_code":"C1",...}].
        /// </summary>
        [JsonProperty("data")]
        public List<T> Data { get; set; } = new();

        [JsonProperty("options")]
        public Dictionary<string, object?> Options { get; set; } = new();
    }
}
