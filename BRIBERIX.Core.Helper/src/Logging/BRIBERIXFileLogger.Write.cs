using System;
using System.IO;

namespace BRIBERIX.Core.Helper.Logging
{
    public partial class BRIBERIXFileLogger
    {
        /// <summary>
        /// Appends a formatted line to the day's log file; if that fails the line goes to a fallback
        /// file. The level is not used in the file.
        /// </summary>
        public void WriteToLogFile(string formattedMessage, int level)
        {
            try
            {
                lock (_logLock)
                {
                    File.AppendAllText(LogFileName, formattedMessage);
                }
            }
            catch (Exception)
            {
                WriteToFallbackLog(formattedMessage);
            }
        }
    }
}
