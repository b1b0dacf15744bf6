/*
 * Reads the name of the default ticket printer from a local file and sends it back to the calling
 * agent as JSON. Tick does the work on a pool thread. It tries three file locations in a fixed
 * order and reports status "success", with an empty name when no file exists or reading fails.
 * Status "error" is sent only when a step outside the file read throws. IsRunning is cleared and
 * ExitEvent is signalled in the finally block.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Agent.Runtime.Commands
{
    /// <summary>
    /// Command to get the default ticket printer from local file storage
    /// </summary>
    public class GetDefaultTicketPrinterCommand : BaseRealtimeCommand
    {
        /// <summary>
        /// Kept next to CallingAgentHash; in this class it is only written into log messages.
        /// </summary>
        private readonly string _callerHash;
        /// <summary>
        /// The same file name is used in all three locations. The last lookup treats it as a
        /// relative path, resolved against the process working directory.
        /// </summary>
        private const string DEFAULT_PRINTER_FILE = "DEFAULT_TICKET_PRINTER.BRIBERIX";

        public GetDefaultTicketPrinterCommand(string callerHash)
        {
            _callerHash = callerHash;
            CallingAgentHash = callerHash;
            Name = $"GetDefaultTicketPrinterCommand";
            // Each instance gets its own token source. If the token is cancelled before Task.Run
            // starts the delegate, none of the body runs: no reply is sent, IsRunning is not reset
            // and ExitEvent is not set.
            CancellationTokenSource = new CancellationTokenSource();
            CancellationToken = CancellationTokenSource.Token;
        }

        public override Task Tick()
        {
            return Task.Run(() =>
            {
                IsRunning = true;

                try
                {
                    LoggingHelper<GetDefaultTicketPrinterCommand>.LogInformation($"Getting default ticket printer for caller: {_callerHash}", toConsole: true);

                    string defaultPrinter = "";

                    // Calling this can create the stable directory as a side effect even though
                    // the command only reads; creation errors are logged, not thrown.
                    var filePath = GetStableFilePath();
                    var legacyStablePath = GetLegacyStableFilePath();

                    // Read the default printer name from local file
                    try
                    {
                        LoggingHelper<GetDefaultTicketPrinterCommand>.LogInformation($"Default ticket printer file path: {filePath}", toConsole: true);

                        // The first file that exists wins, even if it is empty. A file holding
                        // only whitespace trims to "" and hides the later locations.
                        if (File.Exists(filePath))
                        {
                            defaultPrinter = File.ReadAllText(filePath).Trim();
                        }
                        else if (File.Exists(legacyStablePath))
                        {
                            LoggingHelper<GetDefaultTicketPrinterCommand>.LogInformation($"Legacy stable default printer file found at: {legacyStablePath}. Using legacy stable path.", toConsole: true);
                            defaultPrinter = File.ReadAllText(legacyStablePath).Trim();
                        }
                        else if (File.Exists(DEFAULT_PRINTER_FILE))
                        {
                            LoggingHelper<GetDefaultTicketPrinterCommand>.LogInformation($"Legacy default printer file found at working directory. Using legacy path.", toConsole: true);
                            defaultPrinter = File.ReadAllText(DEFAULT_PRINTER_FILE).Trim();
                        }
                        else
                        {
                            LoggingHelper<GetDefaultTicketPrinterCommand>.LogInformation($"No default ticket printer file found.", toConsole: true);
                        }
                    }
                    catch (Exception fileEx)
                    {
                        // For example, a file that exists but cannot be read still produces status
                        // "success" with defaultPrinter "".
                        LoggingHelper<GetDefaultTicketPrinterCommand>.LogError($"Error reading default ticket printer file: {fileEx.Message}", toConsole: false);
                        // Continue with empty default printer
                    }

                    // Serializes to, for example, {"status":"success","defaultPrinter":"Front
                    // Desk"}.
                    var response = new 
                    { 
                        status = "success",
                        defaultPrinter = defaultPrinter
                    };

                    string jsonResponse = JsonConvert.SerializeObject(response);
                    SendResultToCaller(jsonResponse);
                }
                catch (Exception ex)
                {
                    // If SendResultToCaller threw in the try, a second reply is attempted here
                    // with the error message.
                    LoggingHelper<GetDefaultTicketPrinterCommand>.LogError($"Error getting default ticket printer: {ex.Message}", toConsole: false);
                    
                    var error = new 
                    { 
                        status = "error",
                        message = ex.Message
                    };
                    
                    string jsonResponse = JsonConvert.SerializeObject(error);
                    SendResultToCaller(jsonResponse);
                }
                finally
                {
                    IsRunning = false;
                    LoggingHelper<GetDefaultTicketPrinterCommand>.LogInformation($"Get default ticket printer operation completed.", toConsole: true);
                    // Signalled only after IsRunning is cleared, so a waiter sees the command as
                    // finished. When ExitEvent is null, nothing is signalled.
                    ExitEvent?.Set();
                }
            }, CancellationToken ?? CancellationTokenSource?.Token ?? default(CancellationToken));
        }

        /// <summary>
        /// Path to the default printer file (stable path)
        /// </summary>
        private static string GetStableFilePath()
        {
            // CommonApplicationData resolves per platform, for example C:\ProgramData on Windows.
            var stableDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIBERIX.Core.Agent");
            
            try 
            { 
                if (!Directory.Exists(stableDir)) 
                { 
                    Directory.CreateDirectory(stableDir); 
                } 
            }
            catch (Exception ex) 
            { 
                LoggingHelper<GetDefaultTicketPrinterCommand>.LogError($"Error ensuring directory '{stableDir}': {ex.Message}", toConsole: false); 
            }
            
            return Path.Combine(stableDir, DEFAULT_PRINTER_FILE);
        }

        /// <summary>
        /// Legacy stable directory path used by earlier builds
        /// </summary>
        private static string GetLegacyStableFilePath()
        {
            // Unlike the stable path, this directory is never created; it is only probed with
            // File.Exists.
            var legacyStableDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIBERIX", "Agent");
            return Path.Combine(legacyStableDir, DEFAULT_PRINTER_FILE);
        }
    }
}
