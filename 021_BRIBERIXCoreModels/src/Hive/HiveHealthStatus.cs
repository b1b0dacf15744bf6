namespace BRIBERIX.Core.Models.Hive
{
    /// <summary>
    /// Unknown is the first member and so the default value of this enum.
    /// </summary>
    public enum HiveHealthStatus
    {
        Unknown,
        Excellent,
        Good,
        Warning,
        Critical,
        Offline
    }
}
