/*
 * Carries a row id and the latest version string, which every object initializer must set.
 */
namespace BRIBERIX.Core.Models;

public class ApplicationUpdaterModel
{
    public int Id { get; set; }
    public required string LatestVersion { get; set; }
}
