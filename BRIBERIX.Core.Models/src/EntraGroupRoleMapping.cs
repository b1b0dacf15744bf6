using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// Maps a directory group to an application role; one group may map to several roles.
    /// </summary>
    [Table("EntraGroupRoleMappings")]
    public class EntraGroupRoleMapping
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Required]
        [StringLength(100)]
        [Column("entra_group_id")]
        public string EntraGroupId { get; set; } = string.Empty;

        [Required]
        [StringLength(100)]
        [Column("application_role")]
        public string ApplicationRole { get; set; } = string.Empty;

        [Required]
        [Column("is_active")]
        public bool IsActive { get; set; }
    }
}
