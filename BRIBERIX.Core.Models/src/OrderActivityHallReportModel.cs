/*
 * Carries one flat report row whose fields are all nullable, mixing text fields with quantities
 * and prices stored as double.
 */
namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// Represents a report on order activity, including details about the vendor, truck, products, and customer.
    /// </summary>
    public class OrderActivityHallReportModel
    {
        public string? TrackingVendor { get; set; }
        public string? TruckNumber { get; set; }
        public double? ScaleAppsLoadNumber { get; set; }
        public string? PONumber { get; set; }
        /// <summary>
        /// Date, Time and StartDate are plain strings, so the row keeps whatever format the source
        /// supplied, and sorting on them compares text, not real dates.
        /// </summary>
        public string? Date { get; set; }
        public string? Time { get; set; }
        public string? Product { get; set; }
        public string? BoxNumber { get; set; }
        public string? StartDate { get; set; }
        public string? BOLNumber { get; set; }
        public double? Ordered { get; set; }
        public double? Balance { get; set; }
        public string? Tractor { get; set; }
        public double? SellPrice { get; set; }
        public string? Customer { get; set; }
        public string? Shiprecv { get; set; }
        public double? Transnet { get; set; }
    }
}
