/*
 * Vehicle record whose Display names echo uppercase field labels; apart from Id, every value,
 * including the active flag and the create and edit dates, is a nullable string.
 */
using System.ComponentModel.DataAnnotations;

namespace BRIBERIX.Core.Models
{
    public class VehliceModel
    {
        public int Id { get; set; }

        [Display(Name = "CUSTCODE")]
        public string? CustCode { get; set; } // Customer Code

        [Display(Name = "CUSTNAME")]
        public string? CustName { get; set; } // Customer Name

        /// <summary>
        /// Active holds text, so any check must compare against the exact strings the source
        /// writes.
        /// </summary>
        [Display(Name = "ACTIVE")] 
        public string? Active { get; set; }

        [Display(Name = "CREATEDBY")] 
        public string? CreatedBy { get; set; }

        /// <summary>
        /// Dates are text, so comparing or sorting them orders characters, not time, unless the
        /// format is fixed-width with the year first.
        /// </summary>
        [Display(Name = "CREATEDATE")] 
        public string? CreateDate { get; set; }

        [Display(Name = "EDITDATE")] 
        public string? EditDate { get; set; }

        [Display(Name = "EDITUSER")] 
        public string? EditUser { get; set; }

        // Additional vehicle information fields
        [Display(Name = "CARRIER")] 
        public string? Carrier { get; set; }

        [Display(Name = "LETCODE")] 
        public string? LetCode { get; set; }

        [Display(Name = "ORIGIN")] 
        public string? Origin { get; set; }

        [Display(Name = "LICNO")] 
        public string? LicNo { get; set; }

        [Display(Name = "VEHNO")] 
        public string? VehNo { get; set; }
    }
}
