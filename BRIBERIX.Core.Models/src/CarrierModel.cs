/*
 * Plain carrier record in which every field besides Id is a nullable string, including the Active
 * flag and the creation and edit dates, so callers parse those values themselves. No validation or
 * mapping attributes are applied.
 */
namespace BRIBERIX.Core.Models
{
    public class CarrierModel
    {
        public int Id { get; set; }
        public string? CarCode { get; set; }
        public string? Carrier { get; set; }
        public string? CarAdd1 { get; set; }
        public string? CarAdd2 { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? County { get; set; }
        public string? ZipCode { get; set; }
        public string? CarPhon { get; set; }
        public string? Fax { get; set; }
        public string? Contact { get; set; }
        public string? Active { get; set; }
        public string? CreatedBy { get; set; }
        public string? CreateDate { get; set; }
        public string? EditDate { get; set; }
        public string? EditUser { get; set; }
    }
}
