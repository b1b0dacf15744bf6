namespace BRIBERIX.Core.Models.Hive
{
    /// <summary>
    /// Unknown is the first member and so the default value of this enum. The members run from
    /// best to worst after Unknown, since hive health is averaged over their numbers.
    /// </summary>
    public enum HiveHealthStatus
    {
        Unknown,
        Excellent,
        Good,
        Warning,
        Degraded,
        Unstable,
        Critical,
        Offline
    }
}
