/*
 * Entity mapping for one weighing on a vessel: entry and exit times, the weight captured at each,
 * and optional direction and material links. The NotMapped helpers are computed in memory, and EF
 * cannot translate them into SQL, so filter on the underlying columns. NetWeight is out minus in,
 * so 15000 in and 9000 out gives -6000; it is null unless both weights exist.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BRIBERIX.Core.Models.Windows.Desktop;

namespace BRIBERIX.Core.Models.Windows.Desktop
{
    [Table("ehub_ticket")]
    public class EhubTicket
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("ticket_id")]
        public int TicketId { get; set; }

        [Required]
        [Column("datetime_in")]
        public DateTime DatetimeIn { get; set; }

        [Column("datetime_out")]
        public DateTime? DatetimeOut { get; set; }

        [Required]
        [Column("vessel_id")]
        public int VesselId { get; set; }

        [Column("captured_in_weight", TypeName = "decimal(18,4)")]
        public decimal? CapturedInWeight { get; set; }

        [Column("captured_out_weight", TypeName = "decimal(18,4)")]
        public decimal? CapturedOutWeight { get; set; }

        [Column("vessel_direction_id")]
        public int? VesselDirectionId { get; set; }

        [Column("material_id")]
        public int? MaterialId { get; set; }

        // Navigation properties
        [ForeignKey("VesselId")]
        public virtual EhubVessel Vessel { get; set; } = null!;

        [ForeignKey("VesselDirectionId")]
        public virtual EhubVesselDirection? VesselDirection { get; set; }

        [ForeignKey("MaterialId")]
        public virtual EhubMaterial? Material { get; set; }

        // Helper properties
        [NotMapped]
        public decimal? NetWeight => CapturedOutWeight.HasValue && CapturedInWeight.HasValue 
            ? CapturedOutWeight.Value - CapturedInWeight.Value 
            : null;

        /// <summary>
        /// Completion depends only on DatetimeOut, so a ticket can count as complete while either
        /// weight is still null.
        /// </summary>
        [NotMapped]
        public bool IsComplete => DatetimeOut.HasValue;

        /// <summary>
        /// Elapsed time from entry to exit, so 08:00 in and 08:45 out gives 45 minutes; null while
        /// the ticket is open.
        /// </summary>
        [NotMapped]
        public TimeSpan? Duration => DatetimeOut.HasValue 
            ? DatetimeOut.Value - DatetimeIn 
            : null;
    }
}
