/*
 * Records one job run: the required agent hash, its execution time, optional name and information,
 * and optional company and site.
 */
namespace BRIBERIX.Core.Models
{
    public class JobDataModel
    {
        public int Id { get; set; }
        public required string AgentHash { get; set; }
        public DateTime ExecutionTime { get; set; }
        public string? Information { get; set; }
        public string? Name { get; set; }
        public int? CompanyId { get; set; }
        public int? SiteId { get; set; }
    }
}
