/*
 * Entity Framework entity for the EntraAuthenticationLog table, where each row records one Entra
 * ID sign-in attempt with its tenant, user, outcome and request details. Data annotations fix the
 * snake_case column names and the length limits, and the database assigns the long identity key on
 * insert.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models.Authorization
{
    /// <summary>
    /// Logs Entra ID authentication events for audit and troubleshooting purposes
    /// </summary>
    [Table("EntraAuthenticationLog")]
    public class EntraAuthenticationLog
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        [Required]
        [StringLength(100)]
        [Column("tenant_id")]
        public string TenantId { get; set; } = null!;

        [Required]
        [StringLength(255)]
        [Column("user_email")]
        public string UserEmail { get; set; } = null!;

        [StringLength(100)]
        [Column("user_object_id")]
        public string? UserObjectId { get; set; }

        [Required]
        [StringLength(50)]
        [Column("authentication_type")]
        public string AuthenticationType { get; set; } = null!;

        [Required]
        [Column("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Carries no StringLength, so the model puts no length limit on error text.
        /// </summary>
        [Column("error_message")]
        public string? ErrorMessage { get; set; }

        [StringLength(50)]
        [Column("ip_address")]
        public string? IpAddress { get; set; }

        [StringLength(500)]
        [Column("user_agent")]
        public string? UserAgent { get; set; }

        /// <summary>
        /// Groups and roles are each kept as one free-form string; the model imposes no format for
        /// how several values are joined.
        /// </summary>
        [Column("groups_assigned")]
        public string? GroupsAssigned { get; set; }

        [Column("roles_assigned")]
        public string? RolesAssigned { get; set; }

        /// <summary>
        /// Set to UTC when the object is built, so a row saved later still records construction
        /// time unless Timestamp is assigned.
        /// </summary>
        [Required]
        [Column("timestamp")]
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
}
