using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models.Windows.Desktop
{
    /// <summary>
    /// A material a ticket can carry, measured in one unit of measure.
    /// </summary>
    [Table("ehub_material")]
    public class EhubMaterial
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("material_id")]
        public int MaterialId { get; set; }

        [Required]
        [Column("unit_of_measure_id")]
        public int UnitOfMeasureId { get; set; }

        [Required]
        [Column("active")]
        public bool Active { get; set; } = true;

        // Navigation properties
        [ForeignKey("UnitOfMeasureId")]
        public virtual EhubUnitOfMeasure UnitOfMeasure { get; set; } = null!;

        public virtual ICollection<EhubTicket> Tickets { get; set; } = new List<EhubTicket>();
    }
}
