/*
 * Agent ping payload; CompanyId and SiteId default to 0, which PingDbHelper treats as
 * unregistered.
 */
namespace BRIBERIX.Core.Helper.Agent;

public class PingRequest
{
   public string Hash { get; set; }
   public string Name { get; set; }
   public string Version { get; set; }
   public int CompanyId { get; set; } = 0;
   public int SiteId { get; set; } = 0;
}
