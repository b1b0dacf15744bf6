/*
 * Stores an agent's extended host details and keeps its types in AgentType as a comma-separated
 * list of AgentTypes names. GetTypeArray parses that list. SetType and RemoveType read the list
 * through GetTypeArray, change it and write it back, with None standing in whenever no real type
 * is set.
 */
using BRIBERIX.Core.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace BRIBERIX.Core.Models;

[Table("AGENT_INFO_EXT")]
public class AgentInfoExt
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }
    [Column("agent_hash", TypeName = "nvarchar(512)")]
    public string? AgentHash { get; set; }
    [Column("agent_mac_address", TypeName = "nvarchar(256)")]
    public string? AgentMacAddress { get; set; }
    [Column("agent_friendly_name", TypeName = "nvarchar(512)")]
    public string? AgentFriendlyName { get; set; }
    [Column("agent_type", TypeName = "nvarchar(128)")]
    public string? AgentType { get; set; }
    [Column("agent_available_memory", TypeName = "nvarchar(100)")]
    public string? AgentAvailableMemory { get; set; }
    [Column("agent_used_memory", TypeName = "nvarchar(100)")]
    public string? AgentUsedMemory { get; set; }
    [Column("agent_volume_count", TypeName = "int")] 
    public int? AgentVolumeCount { get; set; }
    [Column("agent_system_time", TypeName = "datetime")]
    public DateTime? AgentSystemTime { get; set; }
    public void SetType(params AgentTypesEnum.AgentTypes[] types)
    {
        var currentTypes = GetTypeArray();
        // Only types absent from the stored list are appended, in the order given; if none are
        // new, AgentType is left as is.
        var typesToAdd = types.Where(t => !currentTypes.Contains(t)).ToArray();
        if (typesToAdd.Any())
        {
            var newTypes = currentTypes.Concat(typesToAdd).Select(t => t.ToString());
            AgentType = string.Join(",", newTypes);
            // Drops the None placeholder: from an empty AgentType, SetType(Camera) first writes
            // None,Camera, and this call then leaves Camera.
            RemoveType(AgentTypesEnum.AgentTypes.None);
        }
    }

    public AgentTypesEnum.AgentTypes[] GetTypeArray()
    {
        // An empty or null value reads as a single None, the array's default element. Enum.Parse
        // throws on any text that is not an AgentTypes name.
        if (string.IsNullOrEmpty(AgentType)) return  new AgentTypesEnum.AgentTypes[1];
        return AgentType.Split(',')
            .Select(type => Enum.Parse<AgentTypesEnum.AgentTypes>(type))
            .ToArray();
    }
    public void RemoveType(params AgentTypesEnum.AgentTypes[] typesToRemove)
    {
        var currentTypes = GetTypeArray();
        var updatedTypes = currentTypes.Where(t => !typesToRemove.Contains(t)).ToArray();
        if (updatedTypes.Any())
        {
            AgentType = string.Join(",", updatedTypes.Select(t => t.ToString()));
        } else
        {
            // Removing the last type writes None rather than an empty string.
            AgentType = AgentTypesEnum.AgentTypes.None.ToString();
        }
    }
}
