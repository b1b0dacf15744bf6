namespace BRIBERIX.Core.Models.Hive {
    /// <summary>
    /// Raised by a hive client when its hive's queen changes.
    /// </summary>
    public class QueenChangedEventArgs : EventArgs
    {
    }
}
