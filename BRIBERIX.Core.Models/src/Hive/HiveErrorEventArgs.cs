namespace BRIBERIX.Core.Models.Hive {
    /// <summary>
    /// Raised by a hive client when an operation fails; Exception is null for plain messages.
    /// </summary>
    public class HiveErrorEventArgs : EventArgs
    {
        public string ErrorMessage { get; set; } = string.Empty;
        public Exception? Exception { get; set; }
    }
}
