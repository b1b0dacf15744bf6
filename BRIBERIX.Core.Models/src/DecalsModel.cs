/*
 * Holds one decal record as flat, nullable strings. Each Display attribute gives the upper-case
 * label shown for that field.
 */
using System.ComponentModel.DataAnnotations;

namespace BRIBERIX.Core.Models
{
    public class DecalsModel
    {
        public int Id { get; set; }
        [Display(Name = "CUSTCODE")]
        public string? CustCode { get; set; }
        [Display(Name = "CUSTNAME")]
        public string? CustName { get; set; }
        /// <summary>
        /// Active is text rather than a bool, so whatever value the source supplies is kept as it
        /// is.
        /// </summary>
        [Display(Name = "ACTIVE")]
        public string? Active { get; set; }
        [Display(Name = "CREATEDBY")]
        public string? CreatedBy { get; set; }
        /// <summary>
        /// CreateDate and EditDate are plain strings, so no date parsing or validation happens
        /// here. Any format conversion falls to whoever reads or writes them.
        /// </summary>
        [Display(Name = "CREATEDATE")]
        public string? CreateDate { get; set; }
        [Display(Name = "EDITDATE")]
        public string? EditDate { get; set; }
        [Display(Name = "EDITUSER")]
        public string? EditUser { get; set; }
        [Display(Name = "CARRIER")]
        public string? Carrier { get; set; }
        [Display(Name = "LETCODE")]
        public string? LetCode { get; set; }
        [Display(Name = "ORIGIN")]
        public string? Origin { get; set; }
        [Display(Name = "DECAL")]
        public string? Decal { get; set; }
        [Display(Name = "VEHNO")]
        public string? VehNo { get; set; }
    }
}
