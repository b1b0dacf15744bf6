/*
 * Adds an optional IP address and nullable CompanyId and SiteId that hide the base model's own.
 */
using BRIBERIX.Core.Models;

namespace BRIBERIX.Core.Helper.Agent {
   public class SaveAgentInformationRequest : AgentConfigurationModel {
      public string? IpAddress { get; set; }
      public int? CompanyId { get; set; }
      public int? SiteId { get; set; }
   }

}
