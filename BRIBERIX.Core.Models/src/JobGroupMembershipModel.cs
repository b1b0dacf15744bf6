using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    /// <summary>
    /// Model representing the many-to-many relationship between jobs and job groups
    /// </summary>
    [Table("JobGroupMemberships")]
    public class JobGroupMembershipModel
    {
        /// <summary>
        /// Primary key
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// Foreign key to JobGroups table
        /// </summary>
        [Required]
        public int JobGroupId { get; set; }

        /// <summary>
        /// Foreign key to Jobs table
        /// </summary>
        [Required]
        public int JobId { get; set; }

        /// <summary>
        /// Navigation property to the job group
        /// </summary>
        [ForeignKey("JobGroupId")]
        public JobGroupModel? JobGroup { get; set; }

        /// <summary>
        /// Navigation property to the job
        /// </summary>
        [ForeignKey("JobId")]
        public JobModel? Job { get; set; }

        /// <summary>
        /// Execution order for this job within the group
        /// </summary>
        public int ExecutionOrder { get; set; } = 0;
    }
}
