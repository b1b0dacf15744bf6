/*
 * Maps one stored image of an operational inventory item to the OperationalInventoryImages table.
 * It keeps the full image and a thumbnail as Base64 text, next to file name, type, size, display
 * order and creation time. OperationalInventoryId links each row to its parent item through the
 * navigation property.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    [Table("OperationalInventoryImages")]
    public class OperationalInventoryImageModel
    {
        /// <summary>
        /// The database assigns ImageId on insert, so new rows should leave it at zero.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("ImageId")]
        [Display(Name = "Image ID")]
        public int ImageId { get; set; }

        [Column("OperationalInventoryId")]
        [Display(Name = "Inventory Item ID")]
        public int OperationalInventoryId { get; set; }

        [Column("FileName")]
        [StringLength(255)]
        [Display(Name = "File Name")]
        public string? FileName { get; set; }

        [Column("ContentType")]
        [StringLength(100)]
        [Display(Name = "Content Type")]
        public string? ContentType { get; set; }

        [Column("FileSize")]
        [Display(Name = "File Size")]
        public long FileSize { get; set; }

        [Column("ImageData")]
        [Display(Name = "Image Data")]
        public string? ImageData { get; set; } // Base64 encoded image data

        [Column("ThumbnailData")]
        [Display(Name = "Thumbnail Data")]
        public string? ThumbnailData { get; set; } // Base64 encoded thumbnail data

        /// <summary>
        /// Defaults to 0, so images saved without an explicit order share the same position.
        /// </summary>
        [Column("DisplayOrder")]
        [Display(Name = "Display Order")]
        public int DisplayOrder { get; set; } = 0;

        /// <summary>
        /// Set to the UTC time when the object is constructed, not when the row is saved.
        /// </summary>
        [Column("CreatedDate")]
        [Display(Name = "Created Date")]
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        // Navigation property
        [ForeignKey("OperationalInventoryId")]
        public virtual OperationalInventoryModel? OperationalInventory { get; set; }
    }
}
