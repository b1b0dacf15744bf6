/*
 * Entity mapping for the ehub_unit_of_measure lookup, holding a unit name of up to 100 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models.Windows.Desktop
{
    [Table("ehub_unit_of_measure")]
    public class EhubUnitOfMeasure
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("unit_of_measure_id")]
        public int UnitOfMeasureId { get; set; }

        /// <summary>
        /// Materials that refer to this unit are exposed through the collection below, which starts
        /// empty so it is non-null before EF loads it.
        /// </summary>
        [Required]
        [StringLength(100)]
        [Column("unit_of_measure_name")]
        public string UnitOfMeasureName { get; set; } = string.Empty;

        // Navigation properties
        public virtual ICollection<EhubMaterial> Materials { get; set; } = new List<EhubMaterial>();
    }
}
