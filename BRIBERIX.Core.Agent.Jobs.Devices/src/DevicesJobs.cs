/*
 * Runs diagnostics on serial-port devices from agent jobs and reports what it finds.
 * DiagnoseTransCoreDeviceJob opens one configured port, runs a fixed series of text-command checks
 * against the reader on that port, and sends one pass or fail message to the server.
 * ListDeviceComPortsJob only logs the port names the machine reports, and ManualCommandTestJob
 * writes one configured command again and again until told to stop. SwarmDeviceDiagnosticsJob
 * either probes local ports itself or takes satellite results as JSON, and holds local outcomes in
 * DeviceDiagnosticResult and DeviceTest records for its status summary.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.Extensions.Configuration;
using BRIBERIX.Core.Agent.Runtime;
using BRIBERIX.Core.Agent.Runtime.SwarmManagement;
using System.Linq;
using System.Text.Json;

namespace BRIBERIX.Core.Agent.Jobs.Devices
{
    /// <summary>
    /// Each Tick builds a new port from the job parameters, runs RunDiagnostics, and always
    /// finishes with NotifyServer and closing the port. The helper methods below all use the shared
    /// _serialPort, so they only work between the Open call in Tick and the Close in its finally
    /// block.
    /// </summary>
    public class DiagnoseTransCoreDeviceJob : BaseJob
    {
        /// <summary>
        /// Replaced with a new instance on every Tick that gets past the parameter check. It is
        /// read by every helper method, and SendCommandAndWaitForResponse treats a null or closed
        /// port as a failed command.
        /// </summary>
        private SerialPort _serialPort;

        public DiagnoseTransCoreDeviceJob(string agentHash, IConfigurationRoot configuration)
            : base(agentHash, configuration)
        {
        }

        /// <summary>
        /// Any failure before the server call, including a parse error, only changes
        /// diagnosticResult. That way a server message is sent on every path that gets past the
        /// IsRunning guard.
        /// </summary>
        public override async Task Tick()
        {
            LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation("DiagnoseTransCoreDeviceJob is running.");

            // The guard returns before StartTick, so a skipped tick never reaches the EndTick in
            // the finally block below.
            if (IsRunning) return;
            StartTick();

            bool isDeviceGood = false;
            string diagnosticResult = "Device diagnostics failed";

            try
            {
                // If Parameters is null, all five values are null and the missing-parameter branch
                // is taken. A port object is then never built, and the finally block has nothing
                // to close.
                string portName = Parameters?["portName"];
                string baudRateStr = Parameters?["baudRate"];
                string parityStr = Parameters?["parity"];
                string dataBitsStr = Parameters?["dataBits"];
                string stopBitsStr = Parameters?["stopBits"];

                if (string.IsNullOrWhiteSpace(portName) ||
                    string.IsNullOrWhiteSpace(baudRateStr) ||
                    string.IsNullOrWhiteSpace(parityStr) ||
                    string.IsNullOrWhiteSpace(dataBitsStr) ||
                    string.IsNullOrWhiteSpace(stopBitsStr))
                {
                    diagnosticResult = "Missing or invalid COM port parameters";
                }
                else
                {
                    // int.Parse and Enum.Parse throw on bad text, for example "fast" as a baud
                    // rate. That exception lands in the catch below, so the server is told
                    // "Diagnostics error: ..." instead. Enum.Parse ignores case here, so "even" or
                    // "One" are accepted, and numeric strings such as "1" parse as well.
                    int baudRate = int.Parse(baudRateStr);
                    Parity parity = (Parity)Enum.Parse(typeof(Parity), parityStr, true);
                    int dataBits = int.Parse(dataBitsStr);
                    StopBits stopBits = (StopBits)Enum.Parse(typeof(StopBits), stopBitsStr, true);

                    // The ReadTimeout of 3000 ms also sets the length of the polling windows in
                    // GetInitialResponse, SendCommandAndWaitForResponse and GetCommandResponse,
                    // which compare elapsed time against it. Changing it changes how long each
                    // check waits.
                    _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
                    {
                        ReadTimeout = 3000,
                        WriteTimeout = 2000,
                        Handshake = Handshake.None
                    };

                    if (!_serialPort.IsOpen) _serialPort.Open();
                    LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation($"COM port {portName} opened for diagnostics.");

                    // Run diagnostics
                    isDeviceGood = await RunDiagnostics();
                    // Only the success text contains "GOOD", and NotifyServer uses that to pick
                    // the message level.
                    diagnosticResult = isDeviceGood ? "Device is functioning correctly (GOOD)" : "Device failed diagnostics (BAD)";
                }
            }
            catch (Exception ex)
            {
                // The exception message goes into the text sent to the server, so any failure
                // while opening the port or running diagnostics is reported, not just logged.
                diagnosticResult = $"Diagnostics error: {ex.Message}";
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogError(diagnosticResult);
            }

            try
            {
                // NotifyServer catches its own exceptions, so the finally block still closes the
                // port and calls EndTick if the HTTP send fails.
                await NotifyServer(diagnosticResult);
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation($"Diagnostic result: {diagnosticResult}");
            }
            finally
            {
                // If Open threw, the port is not open and nothing is closed. On every path EndTick
                // is still paired with the StartTick above.
                if (_serialPort?.IsOpen == true)
                {
                    _serialPort.Close();
                    LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation("COM port closed.");
                }

                EndTick();
            }
        }

        /// <summary>
        /// Every check runs even after an earlier one fails, so each failing subsystem is logged.
        /// The result is true only if all four checks pass. The sign-on check must come first: it
        /// reads output that the device sends without being asked, right after the port opens, and
        /// a command sent before it would mix replies into that read.
        /// </summary>
        private async Task<bool> RunDiagnostics()
        {
            bool isHealthy = true;

            // Check sign-on message
            string signOnResponse = await GetInitialResponse();
            // GetInitialResponse returns whatever it gathered, possibly an empty string, so the
            // text is checked again here. A timeout with no data makes this check fail.
            if (!signOnResponse.Contains("Model E4 Series"))
            {
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogError("Failed to detect Encompass 4 sign-on message.");
                isHealthy = false;
            }

            // Check RF subsystem
            if (!await CheckRfStatus())
            {
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogError("RF subsystem not functioning correctly.");
                isHealthy = false;
            }

            // Test tag reading (simulate with a dummy command, no physical tag)
            if (!await TestTagReading())
            {
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogError("Failed to verify tag reading capability.");
                isHealthy = false;
            }

            // Check frequency
            if (!await CheckFrequency())
            {
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogError("Operating frequency outside FCC-approved range.");
                isHealthy = false;
            }

            return isHealthy;
        }

        /// <summary>
        /// Sends nothing. It only listens for up to ReadTimeout (3000 ms), checking the buffer
        /// every 50 ms, and returns as soon as the gathered text contains the sign-on marker.
        /// </summary>
        private async Task<string> GetInitialResponse()
        {
            var responseBuilder = new StringBuilder();
            var startTime = DateTime.UtcNow;

            // Text is gathered across reads, so a sign-on split over two serial chunks is still
            // matched once the second chunk arrives.
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < _serialPort.ReadTimeout)
            {
                if (_serialPort.BytesToRead > 0)
                {
                    responseBuilder.Append(_serialPort.ReadExisting());
                    var response = responseBuilder.ToString();
                    if (response.Contains("Model E4 Series"))
                    {
                        LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation($"Received sign-on: {response}");
                        return response;
                    }
                }
                await Task.Delay(50);
            }

            LoggingHelper<DiagnoseTransCoreDeviceJob>.LogWarning("No sign-on message received.");
            // On timeout the partial text is returned rather than null, so callers can run
            // Contains on it without a null check.
            return responseBuilder.ToString();
        }

        /// <summary>
        /// Returns true once the gathered reply contains any of three markers, and false on a
        /// closed port, a timeout or a write error. None of these cases throw. Callers in this
        /// class discard the result, so a failed command does not fail a check by itself.
        /// </summary>
        private async Task<bool> SendCommandAndWaitForResponse(string command)
        {
            if (_serialPort?.IsOpen != true)
            {
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogError("COM port not open for diagnostics.");
                return false;
            }

            try
            {
                // The command is sent as ASCII with a trailing NUL byte. For example, "#01"
                // becomes bytes 23-30-31-00, which is the form BitConverter.ToString logs.
                var commandWithTerminator = command + "\0";
                var bytesToSend = Encoding.ASCII.GetBytes(commandWithTerminator);
                _serialPort.Write(bytesToSend, 0, bytesToSend.Length);
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation($"Sent diagnostic command (bytes): {BitConverter.ToString(bytesToSend)} | String: {commandWithTerminator.Trim()}");

                var responseBuilder = new StringBuilder();
                var startTime = DateTime.UtcNow;

                while ((DateTime.UtcNow - startTime).TotalMilliseconds < _serialPort.ReadTimeout)
                {
                    if (_serialPort.BytesToRead > 0)
                    {
                        var data = _serialPort.ReadExisting();
                        responseBuilder.Append(data);

                        var response = responseBuilder.ToString();
                        // ReadExisting drains the buffer only up to the moment of the match. Bytes
                        // that arrive later stay queued and are picked up by the next read, which
                        // may be in another check.
                        if (response.Contains("#Done") || response.Contains("#RFST") || response.Contains("Model E4"))
                        {
                            LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation($"Received response for '{command}': {response}");
                            return true;
                        }
                    }
                    await Task.Delay(50);
                }

                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogError($"No valid response for '{command}'. Response: {responseBuilder}");
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogError($"Error sending command '{command}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Pass is decided only by the "#527" reply containing "O1". The "#01" command before it is
        /// sent and its outcome ignored.
        /// </summary>
        private async Task<bool> CheckRfStatus()
        {
            await SendCommandAndWaitForResponse("#01");
            var response = await GetCommandResponse("#527");
            // This is a plain substring test on everything gathered in the 3000 ms window, so "O1"
            // anywhere in that text, including leftovers from earlier commands, counts as a pass.
            if (response.Contains("O1"))
            {
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation("RF is ON and operational.");
                return true;
            }

            LoggingHelper<DiagnoseTransCoreDeviceJob>.LogWarning("RF is OFF or not configured correctly.");
            return false;
        }

        /// <summary>
        /// Sends four commands in a fixed order, then waits up to 5000 ms for any bytes at all.
        /// Only a silent 5000 ms window returns false.
        /// </summary>
        private async Task<bool> TestTagReading()
        {
            // Simulate a tag by enabling RF and performing a read attempt
            await SendCommandAndWaitForResponse("#01");
            await SendCommandAndWaitForResponse("#6401"); // Set to ISO 18000-6B
            await SendCommandAndWaitForResponse("#40"); // Start reading
            await SendCommandAndWaitForResponse("#00"); // Pause reading

            // Since no physical tag is present, we check if the device responds without errors
            var responseBuilder = new StringBuilder();
            var startTime = DateTime.UtcNow;

            // This window is a fixed 5000 ms and does not follow ReadTimeout, unlike the other
            // helpers.
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < 5000)
            {
                if (_serialPort.BytesToRead > 0)
                {
                    var data = _serialPort.ReadExisting();
                    responseBuilder.Append(data);
                    if (responseBuilder.Length > 0) // Any response is a good sign
                    {
                        LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation($"Tag reading capability confirmed.");
                        return true;
                    }
                }
                await Task.Delay(50);
            }

            LoggingHelper<DiagnoseTransCoreDeviceJob>.LogWarning("No tag data received during test.");
            return false;
        }

        /// <summary>
        /// Reads the same "#527" reply as CheckRfStatus, then decodes a hex frequency code from it.
        /// A token that is not valid hex makes Convert.ToInt32 throw. That exception is not caught
        /// here, so it passes through RunDiagnostics to the catch in Tick.
        /// </summary>
        private async Task<bool> CheckFrequency()
        {
            await SendCommandAndWaitForResponse("#01");
            var response = await GetCommandResponse("#527");
            var rfStatusParts = response.Split(' ', '\r', '\n');
            // This takes the first token, split at spaces and line breaks, that starts with "F". If
            // the response has no such token, the check fails without logging a frequency.
            var freqPart = rfStatusParts.FirstOrDefault(p => p.StartsWith("F"));
            if (freqPart != null)
            {
                // The leading "F" is dropped and the rest is read as base 16. For example, "F1A"
                // gives "1A", which is 26.
                var freqHex = freqPart.Substring(1);
                var freqValue = Convert.ToInt32(freqHex, 16);
                // A two-digit code uses 0.5 MHz steps from 902, so "1A" = 26 gives 902 + 13 = 915
                // MHz. Any other length uses 0.25 MHz steps from 900, so "03C" = 60 gives 900 + 15
                // = 915 MHz.
                var freqMHz = freqHex.Length == 2
                    ? 902 + (freqValue * 0.5) // Model 4410
                    : 900 + (freqValue * 0.25); // Model 4100

                // Both ends of the range are inclusive, so 911.75 and 919.75 pass. With the
                // two-digit formula, codes 14 through 23 hex, which is 20 to 35, fall inside it.
                if (freqMHz >= 911.75 && freqMHz <= 919.75)
                {
                    LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation($"Frequency {freqMHz} MHz within FCC range.");
                    return true;
                }
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogWarning($"Frequency {freqMHz} MHz outside FCC range (911.75-919.75 MHz).");
            }
            return false;
        }

        /// <summary>
        /// Unlike SendCommandAndWaitForResponse, this never stops early. It always waits the full
        /// ReadTimeout and returns everything read, or an empty string. Each call therefore adds
        /// about 3 seconds, and exceptions from Write are passed on to the caller.
        /// </summary>
        private async Task<string> GetCommandResponse(string command)
        {
            // The command is written here directly, so its reply is left in the buffer and is
            // gathered below.
            var bytesToSend = Encoding.ASCII.GetBytes(command + "\0");
            _serialPort.Write(bytesToSend, 0, bytesToSend.Length);
            var responseBuilder = new StringBuilder();
            var startTime = DateTime.UtcNow;

            while ((DateTime.UtcNow - startTime).TotalMilliseconds < _serialPort.ReadTimeout)
            {
                if (_serialPort.BytesToRead > 0)
                {
                    responseBuilder.Append(_serialPort.ReadExisting());
                }
                await Task.Delay(50);
            }

            return responseBuilder.ToString();
        }

        /// <summary>
        /// Failures are logged and swallowed, so the diagnostic outcome never depends on reaching
        /// the server.
        /// </summary>
        private async Task NotifyServer(string message)
        {
            try
            {
                // Level 1 is used only when the text contains "GOOD". A BAD result, a
                // missing-parameter result and an error result all get level 3.
                var request = new SendAgentMessageRequest
                {
                    Message = message,
                    AgentHash = this.AgentHash,
                    Caller = nameof(DiagnoseTransCoreDeviceJob),
                    Level = message.Contains("GOOD") ? 1 : 3
                };
                await HttpHelper.Send(request);
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogInformation("Diagnostic notification sent to server.");
            }
            catch (Exception ex)
            {
                LoggingHelper<DiagnoseTransCoreDeviceJob>.LogError($"Failed to send diagnostic notification: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Only logs port names, one entry per port. Nothing is sent to the server, and the job's
    /// result does not depend on what is found.
    /// </summary>
    public class ListDeviceComPortsJob : BaseJob
    {
        public ListDeviceComPortsJob(string agentHash, IConfigurationRoot configuration)
            : base(agentHash, configuration)
        {
        }

        public override async Task Tick()
        {
            LoggingHelper<ListDeviceComPortsJob>.LogInformation("ListDeviceComPortsJob is running.");

            // On a fire-and-forget job that has already run once, or while another tick is
            // running, the agent is taken off the job and the tick ends before StartTick. In
            // either case no EndTick is needed.
            if ((FireAndForget && RunCount > 0) || IsRunning)
            {
                await RemoveAgentFromJobAsync();
                return;
            }

            StartTick();

            try
            {
                // List all COM ports on the system
                string[] comPorts = SerialPort.GetPortNames();
                // An empty array means the system reported no ports. It is logged as information,
                // not as an error.
                if (comPorts.Length == 0)
                {
                    LoggingHelper<ListDeviceComPortsJob>.LogInformation("No COM ports found on this machine.");
                }
                else
                {
                    LoggingHelper<ListDeviceComPortsJob>.LogInformation($"Found {comPorts.Length} COM port(s) on this machine:");
                    foreach (string port in comPorts)
                    {
                        LoggingHelper<ListDeviceComPortsJob>.LogInformation($"COM Port: {port}");
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ListDeviceComPortsJob>.LogError($"Error occurred while listing COM ports: {ex.Message}");
            }
            finally
            {
                EndTick();
            }
        }
    }

    /// <summary>
    /// Keeps its port open for the whole tick and writes the same command on a timer until
    /// ShouldStop becomes true. It never reads any reply.
    /// </summary>
    public class ManualCommandTestJob : BaseJob
    {
        private SerialPort _serialPort;

        public ManualCommandTestJob(string agentHash, IConfigurationRoot configuration)
            : base(agentHash, configuration)
        {
        }

        /// <summary>
        /// The tick can last as long as the job keeps running, and the IsRunning guard stops a
        /// second tick from opening the same port at once.
        /// </summary>
        public override async Task Tick()
        {
            LoggingHelper<ManualCommandTestJob>.LogInformation("ManualCommandTestJob is running.");

            if (IsRunning) return;
            StartTick();

            try
            {
                // Dynamically load COM port configuration from job parameters
                string portName = Parameters?["portName"];
                string baudRateStr = Parameters?["baudRate"];
                string parityStr = Parameters?["parity"];
                string dataBitsStr = Parameters?["dataBits"];
                string stopBitsStr = Parameters?["stopBits"];
                string command = Parameters?["command"];
                // The interval is read through GetParameter, not the Parameters indexer used for
                // the other values, and it is optional.
                string intervalStr = GetParameter("interval");

                // The command is required along with the five port settings. On the early return
                // below, the finally block still calls EndTick, and there is no port to close.
                if (string.IsNullOrWhiteSpace(portName) ||
                    string.IsNullOrWhiteSpace(baudRateStr) ||
                    string.IsNullOrWhiteSpace(parityStr) ||
                    string.IsNullOrWhiteSpace(dataBitsStr) ||
                    string.IsNullOrWhiteSpace(stopBitsStr) ||
                    string.IsNullOrWhiteSpace(command))
                {
                    LoggingHelper<ManualCommandTestJob>.LogError("One or more parameters are missing or invalid.");
                    return;
                }

                int baudRate = int.Parse(baudRateStr);
                Parity parity = (Parity)Enum.Parse(typeof(Parity), parityStr, true);
                int dataBits = int.Parse(dataBitsStr);
                StopBits stopBits = (StopBits)Enum.Parse(typeof(StopBits), stopBitsStr, true);
                // A blank interval means 1000 ms. A negative value other than -1 makes Task.Delay
                // throw, which ends the loop through the catch and closes the port.
                int interval = string.IsNullOrWhiteSpace(intervalStr) ? 1000 : int.Parse(intervalStr);

                _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
                {
                    ReadTimeout = 3000,
                    WriteTimeout = 2000,
                    Handshake = Handshake.None
                };

                LoggingHelper<ManualCommandTestJob>.LogInformation($"Configuring COM port {portName} with BaudRate={baudRate}, Parity={parity}, DataBits={dataBits}, StopBits={stopBits}.");

                if (!_serialPort.IsOpen) _serialPort.Open();
                LoggingHelper<ManualCommandTestJob>.LogInformation($"COM port {portName} opened successfully.");

                // Loop to send the command at the configured interval
                while (!ShouldStop)
                {
                    // SendCommand catches its own errors, so a failed write is logged and the loop
                    // goes on to the next interval instead of ending the tick.
                    SendCommand(command);
                    await Task.Delay(interval);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ManualCommandTestJob>.LogError($"Error during manual command testing: {ex.Message}");
            }
            finally
            {
                if (_serialPort?.IsOpen == true)
                {
                    _serialPort.Close();
                    LoggingHelper<ManualCommandTestJob>.LogInformation("COM port closed.");
                }

                EndTick();
            }
        }

        /// <summary>
        /// Writes the command as ASCII followed by a NUL byte. For example, "#40" is sent as
        /// 23-34-30-00. Errors are logged, never thrown, which keeps the send loop in Tick alive.
        /// </summary>
        private void SendCommand(string command)
        {
            try
            {
                if (_serialPort?.IsOpen == true)
                {
                    var commandWithTerminator = command + "\0"; // Add null terminator
                    var bytesToSend = Encoding.ASCII.GetBytes(commandWithTerminator);
                    _serialPort.Write(bytesToSend, 0, bytesToSend.Length);

                    LoggingHelper<ManualCommandTestJob>.LogInformation($"Sent command (bytes): {BitConverter.ToString(bytesToSend)} | String: {commandWithTerminator.Trim()}");
                }
                else
                {
                    LoggingHelper<ManualCommandTestJob>.LogError("COM port is not open. Cannot send command.");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<ManualCommandTestJob>.LogError($"Error sending command '{command}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Swarm job for device diagnostics (COM ports, scales, barcode readers, etc.)
    /// Distributes device diagnostic tasks across satellites for parallel testing
    /// </summary>
    public class SwarmDeviceDiagnosticsJob : BaseJobSwarming
    {
        /// <summary>
        /// A new list is built on each access, so changes made by a caller to the returned list do
        /// not stay.
        /// </summary>
        protected override List<string> SupportedDeviceTypes => new List<string>
        {
            "COM", "Serial", "USB", "Scale", "Barcode", "Scanner", "Printer"
        };

        protected override int MaxDevicesPerSatellite => 15; // Devices typically have few ports

        /// <summary>
        /// Keyed by device id, so a later diagnosis of the same port replaces the earlier one. Only
        /// DiagnoseDeviceAsync writes here, so GetSwarmStatus counts local diagnoses only, not
        /// results taken from satellites.
        /// </summary>
        private readonly Dictionary<string, DeviceDiagnosticResult> _diagnosticResults = new();

        public SwarmDeviceDiagnosticsJob(string agentHash, IConfigurationRoot configuration)
            : base(agentHash, configuration)
        {
            Name = "SwarmDeviceDiagnostics";
        }

        /// <summary>
        /// Execute device diagnostics without swarm (fallback behavior)
        /// </summary>
        protected override async Task ExecuteTraditionalJobAsync()
        {
            LoggingHelper<SwarmDeviceDiagnosticsJob>.LogInformation("Executing traditional device diagnostics (no swarm)", false);

            // Run diagnostics on local COM ports
            var comPorts = SerialPort.GetPortNames();
            // Ports are diagnosed one after another, each opening its own port three or more
            // times. The returned result is not used here; its lasting effect is the entry in
            // _diagnosticResults.
            foreach (var portName in comPorts)
            {
                if (IsDeviceSupported(portName))
                {
                    await DiagnoseDeviceAsync(portName);
                }
            }
        }

        /// <summary>
        /// Create swarm job definition for device diagnostics
        /// </summary>
        protected override SwarmJobDefinition CreateSwarmJobDefinition(Dictionary<string, List<string>> deviceMap)
        {
            // Everything is passed as strings in Parameters. The 5-minute Timeout covers the whole
            // job, and RequireAllSatellites false lets the job finish without every satellite
            // reporting.
            return new SwarmJobDefinition
            {
                JobName = "DeviceDiagnostics",
                Parameters = new Dictionary<string, string>
                {
                    ["diagnosticTimeout"] = "10000", // 10 seconds per device
                    ["testCommunication"] = "true",
                    ["testResponse"] = "true",
                    ["testStability"] = "true"
                },
                Timeout = TimeSpan.FromMinutes(5), // 5 minutes for device diagnostics
                RequireAllSatellites = false
            };
        }

        /// <summary>
        /// Process diagnostic results from a satellite
        /// </summary>
        protected override async Task ProcessSuccessfulSatelliteResultAsync(string satelliteHash, JobExecutionResult result)
        {
            try
            {
                // A result without a "diagnosticResults" entry is skipped without any log line.
                if (result.OutputData.TryGetValue("diagnosticResults", out var diagnosticResultsObj))
                {
                    // The value is turned into text and parsed as a JSON array. A null ToString
                    // gives "[]", which yields an empty list. Default System.Text.Json matching is
                    // case-sensitive, so the JSON property names must match DeviceDiagnosticResult
                    // exactly.
                    var diagnosticResults = JsonSerializer.Deserialize<List<DeviceDiagnosticResult>>(
                        diagnosticResultsObj.ToString() ?? "[]");

                    if (diagnosticResults != null)
                    {
                        // Items are handled one at a time. If one throws, the outer catch stops
                        // the loop, but earlier items stay handled.
                        foreach (var diagnostic in diagnosticResults)
                        {
                            await StoreDiagnosticResultAsync(diagnostic);

                            await SendDiagnosticDataToSignalRAsync(diagnostic);
                        }

                        LoggingHelper<SwarmDeviceDiagnosticsJob>.LogInformation(
                            $"Processed {diagnosticResults.Count} diagnostic results from satellite {satelliteHash}", false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON from a satellite ends up here, so one bad satellite does not
                // affect the results of others.
                LoggingHelper<SwarmDeviceDiagnosticsJob>.LogError(
                    $"Error processing diagnostic results from satellite {satelliteHash}: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Process failed satellite results
        /// </summary>
        protected override async Task ProcessFailedSatelliteResultAsync(string satelliteHash, JobExecutionResult result)
        {
            // A failed satellite is only logged. None of its devices get a status entry.
            LoggingHelper<SwarmDeviceDiagnosticsJob>.LogWarning(
                $"Device diagnostics failed on satellite {satelliteHash}: {result.ErrorMessage}", false);
        }

        /// <summary>
        /// Runs the three tests in a fixed order, each opening and closing the port itself, so the
        /// port must not be held open elsewhere. Returns null only if building the result throws,
        /// since each test catches its own errors.
        /// </summary>
        private async Task<DeviceDiagnosticResult?> DiagnoseDeviceAsync(string deviceId)
        {
            try
            {
                var diagnostic = new DeviceDiagnosticResult
                {
                    DeviceId = deviceId,
                    AgentHash = AgentHash,
                    Timestamp = DateTime.UtcNow,
                    Tests = new List<DeviceTest>()
                };

                // Test basic communication
                var communicationTest = await TestDeviceCommunicationAsync(deviceId);
                diagnostic.Tests.Add(communicationTest);

                // Test device response
                var responseTest = await TestDeviceResponseAsync(deviceId);
                diagnostic.Tests.Add(responseTest);

                // Test device stability (multiple operations)
                var stabilityTest = await TestDeviceStabilityAsync(deviceId);
                diagnostic.Tests.Add(stabilityTest);

                // Calculate overall status
                diagnostic.OverallStatus = CalculateOverallStatus(diagnostic.Tests);
                // The summary is built from OverallStatus, so the status must be set first or the
                // summary would show an empty status.
                diagnostic.Summary = GenerateDiagnosticSummary(diagnostic);

                // Cache the result
                _diagnosticResults[deviceId] = diagnostic;

                LoggingHelper<SwarmDeviceDiagnosticsJob>.LogInformation(
                    $"Device diagnostics completed for {deviceId}: {diagnostic.OverallStatus}", false);

                return diagnostic;
            }
            catch (Exception ex)
            {
                LoggingHelper<SwarmDeviceDiagnosticsJob>.LogError(
                    $"Error diagnosing device {deviceId}: {ex.Message}", false);
                return null;
            }
        }

        /// <summary>
        /// Sends "TEST" with CR LF at 9600 baud and reads whatever arrived after a fixed one-second
        /// wait. Any non-empty reply counts as success. Ids not starting with "COM" fail without
        /// opening a port.
        /// </summary>
        private async Task<DeviceTest> TestDeviceCommunicationAsync(string deviceId)
        {
            var test = new DeviceTest
            {
                Name = "Communication",
                Description = "Test if device responds to basic communication"
            };

            try
            {
                // Test COM port communication
                if (deviceId.StartsWith("COM"))
                {
                    // The using declaration disposes the port when the method leaves this block,
                    // so a throw from Open or Write does not leave it open.
                    using var serialPort = new SerialPort(deviceId, 9600);
                    serialPort.ReadTimeout = 5000;
                    serialPort.WriteTimeout = 5000;
                    serialPort.Open();

                    // Send a simple command and check for response
                    serialPort.Write("TEST\r\n");
                    await Task.Delay(1000); // Wait for response

                    var response = serialPort.ReadExisting();
                    serialPort.Close();

                    // The test only checks that some reply arrived within the wait. Its content is
                    // recorded in Details but not checked.
                    test.Success = !string.IsNullOrEmpty(response);
                    test.Details = $"Response: {response}";
                }
                else
                {
                    test.Success = false;
                    test.Details = "Unsupported device type for communication test";
                }
            }
            catch (Exception ex)
            {
                test.Success = false;
                test.Details = $"Communication test failed: {ex.Message}";
            }

            return test;
        }

        /// <summary>
        /// The time measured includes opening the port, because the stopwatch starts before Open.
        /// </summary>
        private async Task<DeviceTest> TestDeviceResponseAsync(string deviceId)
        {
            var test = new DeviceTest
            {
                Name = "Response",
                Description = "Test device response time and accuracy"
            };

            try
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                // Test device response time
                if (deviceId.StartsWith("COM"))
                {
                    using var serialPort = new SerialPort(deviceId, 9600);
                    serialPort.ReadTimeout = 3000;
                    serialPort.WriteTimeout = 3000;
                    serialPort.Open();

                    serialPort.Write("STATUS\r\n");
                    // Polls every 50 ms until bytes appear or 3000 ms have passed since the
                    // stopwatch started, then reads what is there. An empty read counts as
                    // failure.
                    while (serialPort.BytesToRead == 0 && stopwatch.ElapsedMilliseconds < serialPort.ReadTimeout)
                    {
                        await Task.Delay(50);
                    }
                    var response = serialPort.ReadExisting();
                    serialPort.Close();

                    stopwatch.Stop();

                    test.Success = !string.IsNullOrEmpty(response);
                    test.Details = $"Response time: {stopwatch.ElapsedMilliseconds}ms, Response: {response}";
                }
                else
                {
                    test.Success = false;
                    test.Details = "Unsupported device type for response test";
                }
            }
            catch (Exception ex)
            {
                test.Success = false;
                test.Details = $"Response test failed: {ex.Message}";
            }

            return test;
        }

        /// <summary>
        /// Opens the port again for each of three pings, PING_0 to PING_2, and counts the replies.
        /// A throw in one attempt is swallowed, counted as a miss, and skips that attempt's 500 ms
        /// pause.
        /// </summary>
        private async Task<DeviceTest> TestDeviceStabilityAsync(string deviceId)
        {
            var test = new DeviceTest
            {
                Name = "Stability",
                Description = "Test device stability over multiple operations"
            };

            try
            {
                var successCount = 0;
                var totalTests = 3;

                // For an id not starting with "COM" no port is opened, but each attempt still
                // waits 500 ms. Such a device takes about 1.5 s and scores 0/3.
                for (int i = 0; i < totalTests; i++)
                {
                    try
                    {
                        if (deviceId.StartsWith("COM"))
                        {
                            using var serialPort = new SerialPort(deviceId, 9600);
                            serialPort.ReadTimeout = 2000;
                            serialPort.WriteTimeout = 2000;
                            serialPort.Open();

                            serialPort.Write($"PING_{i}\r\n");
                            var pingStart = DateTime.UtcNow;
                            while (serialPort.BytesToRead == 0 && (DateTime.UtcNow - pingStart).TotalMilliseconds < serialPort.ReadTimeout)
                            {
                                await Task.Delay(50);
                            }
                            var response = serialPort.ReadExisting();
                            serialPort.Close();

                            if (!string.IsNullOrEmpty(response))
                                successCount++;
                        }

                        await Task.Delay(500); // Wait between tests
                    }
                    catch
                    {
                    }
                }

                // 3 × 0.7 = 2.1, so 2 replies out of 3 fail this check and only 3/3 passes.
                test.Success = successCount >= totalTests * 0.7; // 70% success rate
                test.Details = $"Stability: {successCount}/{totalTests} successful operations";
            }
            catch (Exception ex)
            {
                test.Success = false;
                test.Details = $"Stability test failed: {ex.Message}";
            }

            return test;
        }

        /// <summary>
        /// Compares the pass count against all tests and against 70% of them. An empty list gives 0
        /// == 0, which is GOOD.
        /// </summary>
        private string CalculateOverallStatus(List<DeviceTest> tests)
        {
            var successCount = tests.Count(t => t.Success);
            var totalCount = tests.Count;

            if (successCount == totalCount) return "GOOD";
            // With the three tests DiagnoseDeviceAsync adds, 70% is 2.1. Two passes therefore give
            // BAD, and only 3 of 3 gives GOOD.
            if (successCount >= totalCount * 0.7) return "WARNING";
            return "BAD";
        }

        /// <summary>
        /// Counts passes from Tests again instead of reusing the status calculation, giving text
        /// such as "Device COM3: BAD (2/3 tests passed)".
        /// </summary>
        private string GenerateDiagnosticSummary(DeviceDiagnosticResult diagnostic)
        {
            var successCount = diagnostic.Tests.Count(t => t.Success);
            var totalCount = diagnostic.Tests.Count;
            return $"Device {diagnostic.DeviceId}: {diagnostic.OverallStatus} ({successCount}/{totalCount} tests passed)";
        }

        private async Task StoreDiagnosticResultAsync(DeviceDiagnosticResult diagnostic)
        {
            try
            {
                // The key pairs the device id with the timestamp to whole seconds, so two results
                // for one device in the same second get the same key.
                var cacheKey = $"device_diagnostic_{diagnostic.DeviceId}_{diagnostic.Timestamp:yyyyMMddHHmmss}";

                LoggingHelper<SwarmDeviceDiagnosticsJob>.LogInformation(
                    $"Stored diagnostic result for {diagnostic.DeviceId}: {diagnostic.OverallStatus}", false);
            }
            catch (Exception ex)
            {
                LoggingHelper<SwarmDeviceDiagnosticsJob>.LogError(
                    $"Error storing diagnostic result: {ex.Message}", false);
            }
        }

        private async Task SendDiagnosticDataToSignalRAsync(DeviceDiagnosticResult diagnostic)
        {
            try
            {
                // The message carries counts, not the test details. PassedTests and TestCount come
                // from the same Tests list that the summary used.
                var message = new
                {
                    Type = "deviceDiagnostic",
                    AgentHash = AgentHash,
                    DeviceId = diagnostic.DeviceId,
                    Status = diagnostic.OverallStatus,
                    Summary = diagnostic.Summary,
                    Timestamp = diagnostic.Timestamp,
                    TestCount = diagnostic.Tests.Count,
                    PassedTests = diagnostic.Tests.Count(t => t.Success)
                };

                LoggingHelper<SwarmDeviceDiagnosticsJob>.LogInformation(
                    $"Diagnostic data prepared for SignalR: {diagnostic.DeviceId} - {diagnostic.OverallStatus}", false);
            }
            catch (Exception ex)
            {
                LoggingHelper<SwarmDeviceDiagnosticsJob>.LogError(
                    $"Error sending diagnostic data to SignalR: {ex.Message}", false);
            }
        }

        /// <summary>
        /// Get device diagnostics status for dashboard
        /// </summary>
        public override object GetSwarmStatus()
        {
            // The base status is nested whole under a baseStatus property rather than merged into
            // the new object.
            var baseStatus = base.GetSwarmStatus();
            // Status strings are compared exactly, so only the "GOOD", "WARNING" and "BAD" values
            // set by CalculateOverallStatus are counted.
            return new
            {
                baseStatus,
                TotalDiagnostics = _diagnosticResults.Count,
                GoodDevices = _diagnosticResults.Values.Count(d => d.OverallStatus == "GOOD"),
                WarningDevices = _diagnosticResults.Values.Count(d => d.OverallStatus == "WARNING"),
                BadDevices = _diagnosticResults.Values.Count(d => d.OverallStatus == "BAD"),
                SupportedDeviceTypes = SupportedDeviceTypes
            };
        }
    }

    /// <summary>
    /// Device diagnostic result data structure
    /// </summary>
    public class DeviceDiagnosticResult
    {
        /// <summary>
        /// Satellite JSON is parsed into this type, and the defaults keep string and list members
        /// non-null when a field is missing from it.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;
        public string AgentHash { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Set from CalculateOverallStatus locally. Any other text that comes from a satellite is
        /// kept as it is.
        /// </summary>
        public string OverallStatus { get; set; } = string.Empty; // GOOD, WARNING, BAD
        public string Summary { get; set; } = string.Empty;
        /// <summary>
        /// Holds the test outcomes, in run order, that CalculateOverallStatus and
        /// GenerateDiagnosticSummary count.
        /// </summary>
        public List<DeviceTest> Tests { get; set; } = new List<DeviceTest>();
    }

    /// <summary>
    /// Individual device test result
    /// </summary>
    public class DeviceTest
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// True means the test got a non-empty reply. For the stability test it means all three
        /// pings got one.
        /// </summary>
        public bool Success { get; set; }
        public string Details { get; set; } = string.Empty;
    }
}
