/*
 * Maps one operational inventory item to the OperationalInventory table, with every descriptive
 * field optional. Its stored images are exposed as a navigation collection, matched through
 * OperationalInventoryImageModel.OperationalInventoryId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    [Table("OperationalInventory")]
    public class OperationalInventoryModel
    {
        /// <summary>
        /// Generated by the database on insert. Image rows point back to this value through their
        /// OperationalInventoryId.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("OperationalInventoryId")]
        [Display(Name = "Inventory ID")]
        public int OperationalInventoryId { get; set; }

        [Column("DeviceSpecs")]
        [Display(Name = "Device Specifications")]
        public string? DeviceSpecs { get; set; }

        [Column("DeviceName")]
        [Display(Name = "Device Name")]
        public string? DeviceName { get; set; }

        [Column("Description")]
        [Display(Name = "Description")]
        public string? Description { get; set; }

        [Column("Memo")]
        [Display(Name = "Memo")]
        public string? Memo { get; set; }

        [Column("Location")]
        [Display(Name = "Location")]
        public string? Location { get; set; }

        /// <summary>
        /// Nullable, so an item with no recorded action leaves the date empty instead of holding a
        /// default date.
        /// </summary>
        [Column("DateOfAction")]
        [Display(Name = "Date of Action")]
        public DateTime? DateOfAction { get; set; }

        [Column("PO")]
        [Display(Name = "Purchase Order")]
        public string? PO { get; set; }

        /// <summary>
        /// Warranty is free text rather than a date or flag, so no expiry can be worked out from it
        /// here.
        /// </summary>
        [Column("Warranty")]
        [Display(Name = "Warranty")]
        public string? Warranty { get; set; }

        [Column("Customer")]
        [Display(Name = "Customer")]
        public string? Customer { get; set; }

        // Navigation property
        public virtual ICollection<OperationalInventoryImageModel>? Images { get; set; }
    }
}
