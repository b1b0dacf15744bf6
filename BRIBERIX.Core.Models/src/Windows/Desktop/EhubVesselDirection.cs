using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models.Windows.Desktop
{
    /// <summary>
    /// Lookup for the direction a vessel travels on a ticket.
    /// </summary>
    [Table("ehub_vessel_direction")]
    public class EhubVesselDirection
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("vessel_direction_id")]
        public int VesselDirectionId { get; set; }

        // Navigation properties
        public virtual ICollection<EhubTicket> Tickets { get; set; } = new List<EhubTicket>();
    }
}
