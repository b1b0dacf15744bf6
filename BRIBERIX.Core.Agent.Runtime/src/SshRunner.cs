using BRIBERIX.Core.Helper.Logging;
using Renci.SshNet;
using System.Net;
using System.Net.Sockets;

namespace BRIBERIX.Core.Agent.Runtime
{
    /// <summary>
    /// Manages SSH tunneling and remote port forwarding.
    /// Allows RDP/VNC connections over SSH tunnel.
    /// </summary>
    public class SshRunner
    {
        // Volatile fields: Visible across threads
        private volatile SshClient _sshClient;
        /// <summary>
        /// Volatile so StopSsh on another thread sees the current instances. Creation and teardown
        /// still go through _lockObject.
        /// </summary>
        private volatile ForwardedPortRemote _forwardedPort;

        // Thread synchronization
        private readonly object _lockObject = new object();
        private CancellationTokenSource _cancellationTokenSource;

        // Constants for port range
        private const int BASE_PORT = 5900;
        /// <summary>
        /// Remote ports are tried from 5900 to 5999; MAX_PORT itself is excluded.
        /// </summary>
        private const int MAX_PORT = 6000;

        public bool RunSsh { get; set; } = false;

        #region Properties
        public string SshPassword { get; set; }
        public string? SshPort { get; set; }
        /// <summary>
        /// Must hold a numeric local port before StartSsh. Otherwise uint.Parse throws, and setup
        /// is logged and abandoned.
        /// </summary>
        public string? ForwardedPort { get; set; }
        public string? UserName { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// Starts SSH tunneling process.
        /// </summary>
        public void StartSsh()
        {
            // Only StopSsh cancels this token. So each StartSsh sets up the tunnel once, then
            // blocks the worker until stopped, and a failed setup is not retried.
            _cancellationTokenSource = new CancellationTokenSource();

            Task.Run(() =>
            {
                // RunSsh must be true before StartSsh. Otherwise the body never runs and only
                // cleanup happens.
                while (RunSsh)
                {
                    StartSshProcess();
                    try
                    {
                        _cancellationTokenSource.Token.WaitHandle.WaitOne();
                        if (!RunSsh)
                        {
                            LoggingHelper<SshRunner>.LogInformation("RunSsh set to false. Stopping SSH process.");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper<SshRunner>.LogError($"Error in SSH process loop: {ex.Message}");
                    }
                }

                // Cleanup when loop exits
                StopSshProcess();
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Establishes SSH connection and sets up remote port forwarding.
        /// </summary>
        private void StartSshProcess()
        {
            LoggingHelper<SshRunner>.LogInformation("Starting SSH process...");

            string localIpAddress = GetLocalIpAddress();
            if (string.IsNullOrEmpty(localIpAddress))
            {
                LoggingHelper<SshRunner>.LogError("Unable to determine local IP address. Aborting SSH process.");
                return;
            }

            LoggingHelper<SshRunner>.LogInformation($"Local IP address determined: {localIpAddress}");

            try
            {
                // Cleanup existing client before creating new one
                lock (_lockObject)
                {
                    // The previous client is disposed under the lock before being replaced, so a
                    // restart does not keep the older connection.
                    if (_sshClient != null)
                    {
                        try
                        {
                            if (_sshClient.IsConnected)
                            {
                                _sshClient.Disconnect();
                            }
                            _sshClient.Dispose();
                        }
                        catch (ObjectDisposedException)
                        {
                            // Already disposed, ignore
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper<SshRunner>.LogError($"Error cleaning up existing SSH client: {ex.Message}");
                        }
                    }

                    _sshClient = new SshClient("remote.tunnelhost.example", UserName, SshPassword);
                }

                LoggingHelper<SshRunner>.LogInformation("Connecting to SSH server...");
                _sshClient.Connect();
                LoggingHelper<SshRunner>.LogInformation("SSH connection established.");

                // Find available port on remote server
                SshPort = FindAvailableSshPort(_sshClient, BASE_PORT, MAX_PORT);
                // An empty result means no free port in range or a failed check. The connected
                // client then stays until StopSsh.
                if (string.IsNullOrEmpty(SshPort))
                {
                    LoggingHelper<SshRunner>.LogError("No available port found for SSH tunneling.");
                    return;
                }

                LoggingHelper<SshRunner>.LogInformation($"Using SSH port {SshPort} for remote forwarding.");

                lock (_lockObject)
                {
                    _forwardedPort = new ForwardedPortRemote(
                        "203.0.113.10",
                        uint.Parse(SshPort),
                        localIpAddress,
                        uint.Parse(ForwardedPort)
                    );
                    // SSH.NET requires the port to be added to a client before Start.
                    _sshClient.AddForwardedPort(_forwardedPort);
                    _forwardedPort.Start();
                }

                LoggingHelper<SshRunner>.LogInformation($"Port forwarding set up from remote.tunnelhost.example:{SshPort} to {localIpAddress}:{ForwardedPort}.");
            }
            catch (Renci.SshNet.Common.SshAuthenticationException ex)
            {
                LoggingHelper<SshRunner>.LogError($"SSH Authentication failed: {ex.Message}");
            }
            catch (Exception ex)
            {
                LoggingHelper<SshRunner>.LogError($"Error occurred while setting up SSH: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds available port on remote server within specified range.
        /// </summary>
        private string FindAvailableSshPort(SshClient sshClient, int basePort, int maxPort)
        {
            try
            {
                // Each candidate costs one remote command round trip, up to 100 in the worst case.
                for (int port = basePort; port < maxPort; port++)
                {
                    LoggingHelper<SshRunner>.LogInformation($"Checking remote port {port}...");

                    using (var cmd = sshClient.CreateCommand($"ss -tuln | grep :{port}"))
                    {
                        var result = cmd.Execute();

                        // Empty output means the remote listing had no line matching the port, so
                        // it is taken as free.
                        if (string.IsNullOrWhiteSpace(result))
                        {
                            LoggingHelper<SshRunner>.LogInformation($"Port {port} is available!");
                            return port.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<SshRunner>.LogError($"Error finding available SSH port: {ex.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the local IP address of the machine.
        /// </summary>
        private string GetLocalIpAddress()
        {
            string localIpAddress = null;

            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
                {
                    // Connect to external DNS server (doesn't actually send data)
                    socket.Connect("8.8.8.8", 65530);
                    // Connecting a UDP socket sends no packet. It only makes the OS pick the
                    // outbound interface, whose address appears as LocalEndPoint.
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    localIpAddress = endPoint?.Address.ToString();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper<SshRunner>.LogError($"Error getting local IP address: {ex.Message}");
            }

            // Null when no route exists or on error. The caller aborts on null or empty.
            return localIpAddress;
        }

        /// <summary>
        /// Stops SSH tunneling.
        /// </summary>
        public void StopSsh()
        {
            RunSsh = false;
            // Cancel wakes the worker's wait. The worker then sees RunSsh false and runs cleanup
            // too, so StopSshProcess can run twice.
            _cancellationTokenSource?.Cancel();
            StopSshProcess();
        }

        /// <summary>
        /// Stops SSH process, cleans up port forwards, and closes connection.
        /// </summary>
        private void StopSshProcess()
        {
            // A second call finds _sshClient null and the port no longer started, so it does
            // nothing further.
            lock (_lockObject)
            {
                try
                {
                    // Stop port forwarding
                    if (_forwardedPort != null)
                    {
                        try
                        {
                            if (_forwardedPort.IsStarted)
                            {
                                _forwardedPort.Stop();
                                LoggingHelper<SshRunner>.LogInformation("Port forwarding stopped.");
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            // Already disposed, ignore
                        }
                        catch (Exception ex) 
                        { 
                            LoggingHelper<SshRunner>.LogError($"Error stopping forwarded port: {ex.Message}"); 
                        }
                    }

                    // Close SSH connection
                    if (_sshClient != null)
                    {
                        try
                        {
                            try
                            {
                                if (_sshClient.IsConnected)
                                {
                                    _sshClient.Disconnect();
                                }
                                _sshClient.Dispose();
                                LoggingHelper<SshRunner>.LogInformation("SSH connection closed.");
                            }
                            catch (ObjectDisposedException)
                            {
                                // Already disposed, ignore
                            }
                            catch (Exception ex) 
                            { 
                                LoggingHelper<SshRunner>.LogError($"Error closing SSH connection: {ex.Message}"); 
                            }
                        }
                        finally
                        {
                            // Cleared even when disposal fails, so later calls skip it.
                            _sshClient = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper<SshRunner>.LogError($"Error occurred while stopping SSH process: {ex.Message}");
                }
            }
        }

        #endregion
    }
}
