/*
 * Entity mapping for the ehub_tag_type lookup, which names a kind of vessel tag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models.Windows.Desktop
{
    [Table("ehub_tag_type")]
    public class EhubTagType
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Column("tag_type_id")]
        public int TagTypeId { get; set; }

        /// <summary>
        /// TagName is capped at 100 characters; vessels point at a tag type through their
        /// TagInformationTypeId key.
        /// </summary>
        [Required]
        [StringLength(100)]
        [Column("tag_name")]
        public string TagName { get; set; } = string.Empty;

        // Navigation properties
        public virtual ICollection<EhubVessel> Vessels { get; set; } = new List<EhubVessel>();
    }
}
