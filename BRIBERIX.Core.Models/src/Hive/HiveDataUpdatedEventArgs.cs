namespace BRIBERIX.Core.Models.Hive {
    /// <summary>
    /// Raised by a hive client when its hive data has been refreshed.
    /// </summary>
    public class HiveDataUpdatedEventArgs : EventArgs
    {
    }
}
