/*
 * Entity mapping for a user's membership in the group named by EntraGroupId. Rows are soft-removed
 * through RemovedDate and IsActive instead of being deleted.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    [Table("UserEntraGroups")]
    public class UserEntraGroup
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        [Required]
        [StringLength(450)]
        public string UserId { get; set; }

        [Required]
        [StringLength(100)]
        [Column("entra_group_id")]
        public string EntraGroupId { get; set; }

        [StringLength(255)]
        [Column("entra_group_name")]
        public string? EntraGroupName { get; set; }

        /// <summary>
        /// Required has no effect on non-nullable value types, so an unset AddedDate arrives as
        /// DateTime.MinValue rather than failing validation.
        /// </summary>
        [Required]
        [Column("added_date")]
        public DateTime AddedDate { get; set; }

        [Column("removed_date")]
        public DateTime? RemovedDate { get; set; }

        [Required]
        [Column("is_active")]
        public bool IsActive { get; set; }

        // Navigation property
        [ForeignKey("UserId")]
        public virtual BRIBERIXIdentityModel? User { get; set; }
    }
}
