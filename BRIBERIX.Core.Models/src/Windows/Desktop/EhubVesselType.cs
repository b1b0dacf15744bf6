/*
 * Entity mapping for the ehub_vessel_type lookup, which names a type of vessel in up to 100
 * characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

namespace BRIBERIX.Core.Models.Windows.Desktop
{
    [Table("ehub_vessel_type")]
    public class EhubVesselType
    {
        /// <summary>
        /// The key property is VesselId on column vessel_id; EhubVessel refers to it through
        /// VesselTypeId.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("vessel_id")]
        public int VesselId { get; set; }

        [Required]
        [StringLength(100)]
        [Column("vessel_name")]
        public string VesselName { get; set; } = string.Empty;

        // Navigation properties
        public virtual ICollection<EhubVessel> Vessels { get; set; } = new List<EhubVessel>();
    }
}
