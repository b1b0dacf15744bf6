/*
 * Entity Framework mapping for a usage tally row in dbo.ScaleSim_SubscriptionUsage, recording
 * agents, jobs, API calls and transferred megabytes against one subscription on a given date.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIBERIX.Core.Models;

// Usage tracking model for ScaleSim_SubscriptionUsage table
[Table("ScaleSim_SubscriptionUsage", Schema = "dbo")]
public class ScaleSimSubscriptionUsageModel
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("id")]
    public int Id { get; set; }

    /// <summary>
    /// Non-nullable, so each usage row must point at a subscription.
    /// </summary>
    [Column("subscriptionId")]
    public int SubscriptionId { get; set; }

    [Column("usageDate")]
    public DateTime UsageDate { get; set; }

    [Column("agentsUsed")]
    public int AgentsUsed { get; set; }

    [Column("jobsUsed")]
    public int JobsUsed { get; set; }

    [Column("apiCalls")]
    public int ApiCalls { get; set; }

    /// <summary>
    /// decimal(10,2) keeps two fractional digits, so the largest value it can hold is 99,999,999.99
    /// MB.
    /// </summary>
    [Column("dataTransferMB", TypeName = "decimal(10,2)")]
    public decimal DataTransferMB { get; set; }

    // Navigation property
    [ForeignKey("SubscriptionId")]
    public virtual ScaleSimSubscriptionModel? Subscription { get; set; }
}
