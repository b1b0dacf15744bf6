/*
 * Describes a stored agent profile: its hash, type, owner and a JSON Configuration that defaults
 * to an empty object. AssignedTo and ModulesAssigned both refer back to other profiles and start
 * as empty lists, so new instances can be added to without null checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models
{
    [Table("AgentProfile")]
    public class AgentProfileModel
    {
        public bool? Active { get; set; }
        public string? AgentHash { get; set; }
        public string? AgentMessageTag { get; set; }
        public AgentTypesEnum.AgentTypes? AgentType { get; set; }
        public string? Configuration { get; set; } = "{}";
        public virtual ICollection<AgentProfileModel>? AssignedTo { get; set; } = new List<AgentProfileModel>();
        public DateTime? CreateDateTime { get; set; }
        [Key]
        public int Id { get; set; }
        public virtual ICollection<AgentProfileModel>? ModulesAssigned { get; set; } = new List<AgentProfileModel>();
        public string? ProfileName { get; set; }  
        public string? UserAssigned { get; set; }
    }
}
