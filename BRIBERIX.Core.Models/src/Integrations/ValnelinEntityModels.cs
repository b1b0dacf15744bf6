/*
 * Newtonsoft.Json models for records returned by the same API: a base class with a string id and
 * audit stamps, and a scale ticket that extends it with party, vehicle, material, weighing and
 * reference details. Properties bind to snake_case keys through JsonProperty, and numeric and date
 * fields are nullable, so a missing key leaves null rather than zero or DateTime.MinValue.
 */
using Newtonsoft.Json;

namespace BRIBERIX.Core.Models.Integrations
{
    // Base entity with common properties
    public class ValnelinEntity
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Newtonsoft parses ISO 8601 strings into DateTime by default; an absent key leaves null.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; }

        [JsonProperty("created_by")]
        public string CreatedBy { get; set; }

        [JsonProperty("updated_by")]
        public string UpdatedBy { get; set; }
    }

    // Scale ticket entity
    public class ValnelinScaleTicket : ValnelinEntity
    {
        [JsonProperty("ticket_number")]
        public string TicketNumber { get; set; }

        [JsonProperty("scale_id")]
        public string ScaleId { get; set; }

        [JsonProperty("scale_name")]
        public string ScaleName { get; set; }

        [JsonProperty("customer_id")]
        public string CustomerId { get; set; }

        [JsonProperty("customer_name")]
        public string CustomerName { get; set; }

        [JsonProperty("vehicle_id")]
        public string VehicleId { get; set; }

        [JsonProperty("vehicle_license")]
        public string VehicleLicense { get; set; }

        [JsonProperty("driver_id")]
        public string DriverId { get; set; }

        [JsonProperty("driver_name")]
        public string DriverName { get; set; }

        [JsonProperty("material_id")]
        public string MaterialId { get; set; }

        [JsonProperty("material_name")]
        public string MaterialName { get; set; }

        [JsonProperty("material_code")]
        public string MaterialCode { get; set; }

        [JsonProperty("gross_weight")]
        public decimal? GrossWeight { get; set; }

        [JsonProperty("tare_weight")]
        public decimal? TareWeight { get; set; }

        /// <summary>
        /// NetWeight is kept as sent, since nothing in this class derives it from gross and tare,
        /// so the three values can disagree if the source's do.
        /// </summary>
        [JsonProperty("net_weight")]
        public decimal? NetWeight { get; set; }

        /// <summary>
        /// WeightUnit is free text and no conversion is applied, so the weights must always be read
        /// together with it.
        /// </summary>
        [JsonProperty("weight_unit")]
        public string WeightUnit { get; set; }

        [JsonProperty("first_weight")]
        public decimal? FirstWeight { get; set; }

        [JsonProperty("second_weight")]
        public decimal? SecondWeight { get; set; }

        [JsonProperty("first_weight_time")]
        public DateTime? FirstWeightTime { get; set; }

        [JsonProperty("second_weight_time")]
        public DateTime? SecondWeightTime { get; set; }

        [JsonProperty("ticket_type")]
        public string TicketType { get; set; }

        [JsonProperty("transaction_type")]
        public string TransactionType { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("operator_id")]
        public string OperatorId { get; set; }

        [JsonProperty("operator_name")]
        public string OperatorName { get; set; }

        [JsonProperty("site_id")]
        public string SiteId { get; set; }

        [JsonProperty("site_name")]
        public string SiteName { get; set; }

        [JsonProperty("reference_number")]
        public string ReferenceNumber { get; set; }

        [JsonProperty("purchase_order")]
        public string PurchaseOrder { get; set; }

        [JsonProperty("delivery_order")]
        public string DeliveryOrder { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }

        /// <summary>
        /// Values are typed object, so Newtonsoft fills them with primitives for scalar JSON and
        /// with JObject or JArray for nested values; check the type before casting. It starts
        /// empty, so it is non-null when the key is absent.
        /// </summary>
        [JsonProperty("custom_fields")]
        public Dictionary<string, object> CustomFields { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Starts as an empty list, so iterating is safe when the payload has no "attachments" key.
        /// </summary>
        [JsonProperty("attachments")]
        public List<ValnelinAttachment> Attachments { get; set; } = new List<ValnelinAttachment>();
    }
}
