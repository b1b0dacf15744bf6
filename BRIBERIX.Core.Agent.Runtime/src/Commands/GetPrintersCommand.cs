/*
 * Lists the printers installed on this machine and sends them as JSON to the requesting agent.
 * Tick runs on a pool task. It first reads a configured ticket-printer name from the first of
 * three files that exists, then builds one entry per installed printer with the system's default
 * and validity flags and whether it matches that configured name. A printer that fails to probe
 * becomes an entry with an Error field; any other failure sends result "error" instead.
 */
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Network.WebSocket;
using Newtonsoft.Json;
using System.Drawing.Printing;

namespace BRIBERIX.Core.Agent.Runtime.Commands;

public class GetPrintersCommand : BaseRealtimeCommand
{
    private readonly string _callerHash;
    /// <summary>
    /// The same file name is used at all three lookup locations; used bare, it resolves against the
    /// process's current directory.
    /// </summary>
    private const string DEFAULT_PRINTER_FILE = "DEFAULT_TICKET_PRINTER.BRIBERIX";

    public GetPrintersCommand(string callerHash)
    {
        // The chained assignment stores the caller hash in both the field and the base class
        // property.
        CallingAgentHash = _callerHash = callerHash;
        Name = nameof(GetPrintersCommand);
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
                LoggingHelper<GetPrintersCommand>.LogInformation("Getting list of printers for caller: " + _callerHash, true);
                
                // Read stable default printer (if any)
                string configuredDefaultPrinter = string.Empty;
                // Reading the configured name is best-effort: any exception is logged as a
                // warning, the name stays empty and no printer is marked IsLocalDefault.
                try
                {
                    // Computing this path also tries to create the BRIBERIX.Core.Agent folder
                    // under common application data.
                    string defaultPrinterFile = GetStableFilePath();
                    string legacyFile = GetLegacyStableFilePath();

                    // The first existing file wins, in this order: the current common-data folder,
                    // the older BRIBERIX/Agent folder, then the working directory; its text is
                    // trimmed of surrounding whitespace.
                    if (System.IO.File.Exists(defaultPrinterFile))
                    {
                        configuredDefaultPrinter = System.IO.File.ReadAllText(defaultPrinterFile).Trim();
                    }
                    else if (System.IO.File.Exists(legacyFile))
                    {
                        configuredDefaultPrinter = System.IO.File.ReadAllText(legacyFile).Trim();
                    }
                    else if (System.IO.File.Exists(DEFAULT_PRINTER_FILE))
                    {
                        configuredDefaultPrinter = System.IO.File.ReadAllText(DEFAULT_PRINTER_FILE).Trim();
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper<GetPrintersCommand>.LogWarning("Failed to read default ticket printer file: " + ex.Message);
                }

                // Enumerate printers via System.Drawing.Printing for .NET 8 compatibility
                var printerList = new List<object>();
                // Each installed printer name is probed through its own PrintDocument, which is
                // disposed once its entry is built.
                foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    try
                    {
                        using (var printDoc = new System.Drawing.Printing.PrintDocument())
                        {
                            printDoc.PrinterSettings.PrinterName = name;
                            // IsDefaultPrinter reflects the operating system's default, while
                            // IsLocalDefault compares the name with the configured one ignoring
                            // case, so the two flags can point at different printers.
                            printerList.Add(new
                            {
                                DeviceId = name,
                                IsDefaultPrinter = printDoc.PrinterSettings.IsDefaultPrinter,
                                IsValid = printDoc.PrinterSettings.IsValid,
                                IsLocalDefault = !string.IsNullOrWhiteSpace(configuredDefaultPrinter) && name.Equals(configuredDefaultPrinter, StringComparison.OrdinalIgnoreCase)
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A printer that fails to probe is still listed, but its entry has Error
                        // in place of IsDefaultPrinter and IsValid.
                        LoggingHelper<GetPrintersCommand>.LogWarning($"Error getting printer info for {name}: {ex.Message}");
                        printerList.Add(new
                        {
                            DeviceId = name,
                            Error = ex.Message,
                            IsLocalDefault = !string.IsNullOrWhiteSpace(configuredDefaultPrinter) && name.Equals(configuredDefaultPrinter, StringComparison.OrdinalIgnoreCase)
                        });
                    }
                }

                // Create response with result and printers properties
                var response = new
                {
                    result = "success",
                    printers = printerList
                };

                // Serialized as {"result":"success","printers":[...]} with the lowercase property
                // names given above.
                var resultString = JsonConvert.SerializeObject(response);
                LoggingHelper<GetPrintersCommand>.LogInformation("About to send response to caller: " + _callerHash, true);
                LoggingHelper<GetPrintersCommand>.LogInformation("CallerHash property: " + CallingAgentHash, true);
                LoggingHelper<GetPrintersCommand>.LogInformation($"Response length: {resultString.Length} chars", true);
                SendResultToCaller(resultString, _callerHash);
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-printer probes, such as enumerating
                // installed printers; the reply then has no printers list.
                LoggingHelper<GetPrintersCommand>.LogError("Error getting printers: " + ex.Message);
                var errorResult = new
                {
                    result = "error",
                    error = ex.Message
                };
                var errorString = JsonConvert.SerializeObject(errorResult);
                LoggingHelper<GetPrintersCommand>.LogInformation("About to send error to caller: " + _callerHash, true);
                LoggingHelper<GetPrintersCommand>.LogInformation("CallerHash property: " + CallingAgentHash, true);
                SendResultToCaller(errorString, _callerHash);
            }
            finally
            {
                // Runs after either reply, so IsRunning is cleared and ExitEvent signalled even on
                // failure.
                IsRunning = false;
                LoggingHelper<GetPrintersCommand>.LogInformation("Get printers operation completed.", true);
                ExitEvent?.Set();
            }
        }, CancellationToken ?? CancellationTokenSource?.Token ?? default);
    }

    /// <summary>
    /// If creating the folder fails, the failure is logged and the path is returned anyway, so the
    /// later File.Exists check simply finds nothing there.
    /// </summary>
    private static string GetStableFilePath()
    {
        string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string targetDirectory = System.IO.Path.Combine(commonAppData, "BRIBERIX.Core.Agent");

        try
        {
            if (!System.IO.Directory.Exists(targetDirectory))
            {
                System.IO.Directory.CreateDirectory(targetDirectory);
            }
        }
        catch (Exception ex)
        {
            LoggingHelper<GetPrintersCommand>.LogWarning($"Error ensuring directory '{targetDirectory}': {ex.Message}");
        }

        return System.IO.Path.Combine(targetDirectory, DEFAULT_PRINTER_FILE);
    }

    /// <summary>
    /// The older location, checked second; unlike the primary path, its folder is never created.
    /// </summary>
    private static string GetLegacyStableFilePath()
    {
        string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string targetDirectory = System.IO.Path.Combine(commonAppData, "BRIBERIX", "Agent");
        return System.IO.Path.Combine(targetDirectory, DEFAULT_PRINTER_FILE);
    }
}
