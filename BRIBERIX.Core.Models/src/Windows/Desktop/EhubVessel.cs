/*
 * Entity mapping for a vessel: its required type, optional tag text and tag type, a stored tare
 * weight with an expiry time, an active flag, and the tickets recorded against it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

namespace BRIBERIX.Core.Models.Windows.Desktop
{
    [Table("ehub_vessel")]
    public class EhubVessel
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("vessel_id")]
        public int VesselId { get; set; }

        [Required]
        [Column("vessel_type_id")]
        public int VesselTypeId { get; set; }

        [StringLength(500)]
        [Column("tag_information")]
        public string? TagInformation { get; set; }

        /// <summary>
        /// Tare weight and its expiry are stored side by side, and nothing here checks the expiry,
        /// so callers decide when a stored tare is still usable.
        /// </summary>
        [Column("tare_weight", TypeName = "decimal(18,4)")]
        public decimal? TareWeight { get; set; }

        [Column("tare_expiration_datetime")]
        public DateTime? TareExpirationDatetime { get; set; }

        /// <summary>
        /// Defaults to true on construction, so new vessels are active unless set otherwise.
        /// </summary>
        [Required]
        [Column("active")]
        public bool Active { get; set; } = true;

        [Column("tag_information_type_id")]
        public int? TagInformationTypeId { get; set; }

        // Navigation properties
        [ForeignKey("VesselTypeId")]
        public virtual EhubVesselType VesselType { get; set; } = null!;

        [ForeignKey("TagInformationTypeId")]
        public virtual EhubTagType? TagType { get; set; }

        public virtual ICollection<EhubTicket> Tickets { get; set; } = new List<EhubTicket>();
    }
}
