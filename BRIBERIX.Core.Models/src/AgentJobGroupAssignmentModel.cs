/*
 * Links an agent, identified by a hash of at most 64 characters, to a job group row through
 * JobGroupId; new rows start active and stamped with the UTC time of construction.
 */
using BRIBERIX.Core.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models;

[Table("AgentJobGroupAssignments")]
public class AgentJobGroupAssignmentModel
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Required]
    public int JobGroupId { get; set; }
    [ForeignKey("JobGroupId")]
    public JobGroupModel? JobGroup { get; set; }

    [Required]
    [StringLength(64)]
    public string AgentHash { get; set; } = string.Empty;

    public DateTime AssignedDate { get; set; } = DateTime.UtcNow;
    
    public bool IsActive { get; set; } = true;
}
