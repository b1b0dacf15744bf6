using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using BRIBERIX.Core.Network.WebSocket;
using Newtonsoft.Json;
using System.Drawing.Printing;

namespace BRIBERIX.Core.Agent.Runtime.Commands;

/// <summary>
/// Command for printing documents on specific printers via LAN agents
/// </summary>
public class PrintDocumentCommand : BaseRealtimeCommand
{
    private readonly string _callerHash;
    private readonly string _printerName;
    private readonly string _documentPath;
    private readonly string _directContent;
    private readonly int _copies;
    private readonly bool _isDirectContent;

    /// <summary>
    /// Constructor for printing from file
    /// </summary>
    /// <param name="callerHash">The hash of the calling agent</param>
    /// <param name="printerName">The name of the printer to use</param>
    /// <param name="documentPath">The path to the document to print</param>
    /// <param name="copies">Number of copies to print</param>
    public PrintDocumentCommand(string callerHash, string printerName, string documentPath, int copies = 1)
    {
        _callerHash = callerHash;
        CallingAgentHash = callerHash;
        _printerName = printerName;
        _documentPath = documentPath;
        _copies = copies;
        _isDirectContent = false;
        Name = nameof(PrintDocumentCommand);
        CancellationTokenSource = new CancellationTokenSource();
        CancellationToken = CancellationTokenSource.Token;
    }

    /// <summary>
    /// Constructor for printing direct content
    /// </summary>
    /// <param name="callerHash">The hash of the calling agent</param>
    /// <param name="printerName">The name of the printer to use</param>
    /// <param name="directContent">The direct content to print</param>
    /// <param name="copies">Number of copies to print</param>
    /// <param name="isDirectContent">Flag to indicate if content is direct</param>
    public PrintDocumentCommand(string callerHash, string printerName, string directContent, int copies = 1, bool isDirectContent = true)
    {
        // The isDirectContent argument is not read; this constructor always selects direct-content
        // mode. With four arguments, overload resolution picks the file constructor because it
        // needs no default, so this one is reached only by passing the fifth argument.
        _callerHash = callerHash;
        CallingAgentHash = callerHash;
        _printerName = printerName;
        _directContent = directContent;
        _copies = copies;
        _isDirectContent = true;
        // GetTempFileName creates an empty file at construction, and Tick deletes it in finally.
        // If the content is null or empty, nothing is written and the empty file is printed as one
        // blank line.
        _documentPath = Path.GetTempFileName(); // Create temp file for printing
        Name = nameof(PrintDocumentCommand);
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
                LoggingHelper<PrintDocumentCommand>.LogInformation("Attempting to print on printer: " + _printerName + " for caller: " + _callerHash, true);
                
                // Check if printer is available
                if (!IsPrinterAvailable(_printerName))
                {
                    // Thrown before any content is written; the catch turns it into an error
                    // reply.
                    throw new Exception($"Printer '{_printerName}' is not available");
                }

                // Handle direct content printing
                if (_isDirectContent && !string.IsNullOrEmpty(_directContent))
                {
                    // Write direct content to temp file
                    File.WriteAllText(_documentPath, _directContent);
                }
                else if (!_isDirectContent)
                {
                    // Check if document exists
                    if (!File.Exists(_documentPath))
                    {
                        throw new Exception($"Document '{_documentPath}' does not exist");
                    }
                }

                // Print the document
                PrintDocument(_documentPath, _printerName, _copies);

                var result = new
                {
                    result = "success",
                    message = $"Document printed successfully on {_printerName}"
                };
                SendResultToCaller(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                LoggingHelper<PrintDocumentCommand>.LogError("Error printing document: " + ex.Message);
                var errorResult = new
                {
                    result = "error",
                    error = ex.Message
                };
                SendResultToCaller(JsonConvert.SerializeObject(errorResult));
            }
            finally
            {
                IsRunning = false;
                LoggingHelper<PrintDocumentCommand>.LogInformation("Print document operation completed.", true);
                
                // Clean up temp file if it was created for direct content
                if (_isDirectContent && File.Exists(_documentPath))
                {
                    try
                    {
                        // Only direct-content mode deletes. A caller-supplied document is left in
                        // place.
                        File.Delete(_documentPath);
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<PrintDocumentCommand>.LogWarning($"Failed to delete temporary file: {ex.Message}");
                    }
                }
                
                ExitEvent?.Set();
            }
        }, CancellationToken ?? CancellationTokenSource?.Token ?? default);
    }

    /// <summary>
    /// Check if a printer is available
    /// </summary>
    /// <param name="printerName">Name of the printer</param>
    /// <returns>True if printer is available, false otherwise</returns>
    private bool IsPrinterAvailable(string printerName)
    {
        try
        {
            // Names are matched ignoring case. An enumeration failure also counts as unavailable.
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (printer.Equals(printerName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            LoggingHelper<PrintDocumentCommand>.LogError($"Error checking printer availability: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Print a document to the specified printer
    /// </summary>
    /// <param name="documentPath">Path to the document</param>
    /// <param name="printerName">Name of the printer</param>
    /// <param name="copies">Number of copies</param>
    private void PrintDocument(string documentPath, string printerName, int copies)
    {
        try
        {
            // For .NET, we'll use PrintDocument class to handle printing
            using (var printDoc = new PrintDocument())
            {
                printDoc.PrinterSettings.PrinterName = printerName;
                // The copy count is narrowed to short; in an unchecked context, values above 32767
                // wrap.
                printDoc.PrinterSettings.Copies = (short)copies;

                // Read the document content
                var content = File.ReadAllText(documentPath);
                // Declared outside the handler so it carries over between PrintPage calls: each
                // page resumes at the first line that did not fit.
                var nextLine = 0;

                // Text is drawn in 10-point Courier New with no wrapping, so long lines run past
                // the page edge.
                printDoc.PrintPage += (sender, e) =>
                {
                    using (var font = new System.Drawing.Font("Courier New", 10))
                    {
                        using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.Black))
                        {
                            // Each page starts at the top-left of the full page bounds, not inside
                            // the margins.
                            float yPos = 0;
                            float xPos = 0;
                            float pageWidth = e.PageBounds.Width;
                            float pageHeight = e.PageBounds.Height;

                            // Split content into lines and print
                            var lines = content.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                            // linesPrinted is the y offset on this page and restarts at 0 on every
                            // page. The split above lists \r\n first so a Windows break counts
                            // once: "a\r\nb" gives two lines, not three with an empty one between.
                            var linesPrinted = yPos;

                            for (; nextLine < lines.Length; nextLine++)
                            {
                                var line = lines[nextLine];
                                // A line that would cross the bottom is not drawn. Returning
                                // before the increment leaves nextLine on it for the next page.
                                // Example: a page height of 1100 and a line height of 16 fit 68
                                // lines, since the 69th would end at 1104.
                                if (linesPrinted + font.GetHeight() > pageHeight)
                                {
                                    e.HasMorePages = true;
                                    return;
                                }

                                e.Graphics.DrawString(line, font, brush, xPos, linesPrinted);
                                linesPrinted += font.GetHeight();
                            }

                            e.HasMorePages = false;
                        }
                    }
                };

                printDoc.Print();
            }

            LoggingHelper<PrintDocumentCommand>.LogInformation($"Successfully printed {copies} copies to {printerName}", true);
        }
        catch (Exception ex)
        {
            LoggingHelper<PrintDocumentCommand>.LogError($"Error in PrintDocument: {ex.Message}");
            // Rethrown so that Tick sends an error reply.
            throw;
        }
    }
}
