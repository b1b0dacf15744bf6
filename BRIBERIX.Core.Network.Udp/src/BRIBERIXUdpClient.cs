using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;

namespace BRIBERIX.Core.Network.Udp
{
    public class BRIBERIXUdpClient : IDisposable
    {
        private readonly int _port;
        private readonly UdpClient _udpClient;
        private readonly UdpClient _udpListenerClient;
        private readonly List<NetworkInterface> _activeInterfaces;

        public bool IsShuttingDown { get; set; } = false;

        /// <summary>
        /// Indicates whether the network is initialized successfully.
        /// </summary>
        public bool NetworkOk { get; private set; } = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="BRIBERIXUdpClient"/> class, setting up the UDP clients for both broadcasting and listening on the specified port.
        /// </summary>
        /// <param name="port">The port number on which the UDP clients will communicate.</param>
        public BRIBERIXUdpClient(int port)
        {
            // Failures are not rethrown. A failure leaves NetworkOk false and any remaining fields
            // null, and every public send or listen path then returns early.
            try
            {
                _port = port;
                _udpClient = new UdpClient();
                _udpClient.EnableBroadcast = true;
                // Binding the listener to the same port means this instance also receives its own
                // broadcasts. Subscribers should expect to see their own messages.
                _udpListenerClient = new UdpClient(port);
                // Adapters are found once at construction. Adapters added or changed later are not
                // seen until a new instance is created.
                _activeInterfaces = DiscoverActiveNetworkInterfaces();
                Debug.WriteLine($"Multi-NIC Discovery: Found {_activeInterfaces.Count} active network interfaces for UDP broadcasting");
            }
            catch (SocketException e)
            {
                NetworkOk = false;
                var socketErrorCode = e.SocketErrorCode;
                var nativeErrorCode = e.NativeErrorCode;
                Debug.WriteLine($"SocketException in NetworkDiscovery. Message: {e.Message}, " +
                                $"SocketErrorCode: {socketErrorCode}, NativeErrorCode: {nativeErrorCode}, " +
                                $"Stack Trace: {e.StackTrace}");

                if (e.InnerException != null)
                {
                    Debug.WriteLine("Inner Exception: " + e.InnerException.Message +
                                    ", Stack Trace: " + e.InnerException.StackTrace);
                }
            }
            catch (Exception e)
            {
                NetworkOk = false;
                Debug.WriteLine($"Exception in NetworkDiscovery: {e.Message}, " +
                                $"Stack Trace: {e.StackTrace}");

                if (e.InnerException != null)
                {
                    Debug.WriteLine("Inner Exception: " + e.InnerException.Message +
                                    ", Stack Trace: " + e.InnerException.StackTrace);
                }
            }
        }

        /// <summary>
        /// Event triggered when a message is received.
        /// </summary>
        public event Action<string> OnMessageReceived;
        public void Dispose()
        {
            // Only the listener is closed here. The sending client stays open.
            IsShuttingDown = true;
            _udpListenerClient?.Close();
        }

        /// <summary>
        /// Starts listening for incoming UDP messages on the specified port.
        /// </summary>
        public void StartListening()
        {
            if (!NetworkOk) return;
            try
            {
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, _port);

                // The loop runs on a thread-pool task that is never awaited. Errors inside it are
                // only logged, and calling StartListening twice starts two loops on the same
                // socket.
                Task.Run(() =>
                {
                    // IsShuttingDown is a plain auto-property read from a worker thread while
                    // being written elsewhere.
                    while (!IsShuttingDown)
                    {
                        try
                        {
                            // Receive blocks, so the loop only notices IsShuttingDown once a
                            // datagram arrives or Close makes Receive throw. endPoint is
                            // overwritten with the sender's address on each call.
                            var readData = _udpListenerClient.Receive(ref endPoint);
                            string message = Encoding.ASCII.GetString(readData);
                            HandleReceivedMessage(message, endPoint);
                        }
                        catch (Exception e)
                        {
                            // After Close, Receive throws and this handler logs it. The loop then
                            // ends because IsShuttingDown is already true.
                            Debug.WriteLine($"Error in receiving message: {e}", true);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Error in StartListening: {e}", true);
            }
        }

        /// <summary>
        /// Handles the received message from the UDP client and triggers the OnMessageReceived event with the message.
        /// </summary>
        /// <param name="jsonMessage">The message received from the UDP client.</param>
        /// <param name="endPoint">The endpoint where the message is received from.</param>
        private void HandleReceivedMessage(string jsonMessage, IPEndPoint endPoint)
        {
            if (!NetworkOk) return;
            // The handler runs on the receive task's thread. An exception from a subscriber is
            // caught by the receive loop and logged.
            OnMessageReceived?.Invoke(jsonMessage);
        }

        /// <summary>
        /// Sends a message to all active network interfaces simultaneously for true multi-NIC broadcasting.
        /// </summary>
        /// <param name="message">The message to be sent.</param>
        public void SendMessage(string message)
        {
            if (!NetworkOk) return;
            try
            {
                // ASCII encoding turns any non-ASCII character into '?', and the receiving side
                // decodes as ASCII too. Text outside ASCII therefore does not round-trip.
                var bytes = Encoding.ASCII.GetBytes(message);
                int successCount = 0;

                // Send to all active network interfaces for true multi-NIC broadcasting
                foreach (var networkInterface in _activeInterfaces)
                {
                    try
                    {
                        var broadcastAddress = GetBroadcastAddress(networkInterface);
                        if (broadcastAddress != null)
                        {
                            var endPoint = new IPEndPoint(broadcastAddress, _port);
                            // A send failure on one adapter is logged and does not stop the
                            // others. successCount counts only sends that did not throw.
                            _udpClient.Send(bytes, bytes.Length, endPoint);
                            successCount++;
                            Debug.WriteLine($"Multi-NIC Broadcast: Sent message to {broadcastAddress} via {networkInterface.Name} ({networkInterface.Description})");
                        }
                    }
                    catch (Exception interfaceEx)
                    {
                        Debug.WriteLine($"Failed to send message via {networkInterface.Name}: {interfaceEx.Message}");
                    }
                }

                // If no interfaces worked, fall back to default broadcast
                if (successCount == 0)
                {
                    var defaultEndPoint = new IPEndPoint(IPAddress.Broadcast, _port);
                    _udpClient.Send(bytes, bytes.Length, defaultEndPoint);
                    Debug.WriteLine("Multi-NIC Broadcast: Fallback to default broadcast address");
                }
                else
                {
                    Debug.WriteLine($"Multi-NIC Broadcast: Successfully sent message to {successCount} network interfaces");
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Error in sending message: {e}");
            }
        }

        /// <summary>
        /// Stops listening for UDP messages and closes the UdpClient.
        /// </summary>
        public void Stop()
        {
            IsShuttingDown = true;
            _udpListenerClient?.Close();
            
        }

        /// <summary>
        /// Discovers all active network interfaces that can be used for UDP broadcasting.
        /// </summary>
        /// <returns>List of active NetworkInterface objects</returns>
        private List<NetworkInterface> DiscoverActiveNetworkInterfaces()
        {
            var activeInterfaces = new List<NetworkInterface>();
            
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                
                foreach (var networkInterface in interfaces)
                {
                    // Skip interfaces that are not operational or are loopback
                    if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;

                    var ipProperties = networkInterface.GetIPProperties();
                    var ipv4Addresses = ipProperties.UnicastAddresses
                        .Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        .ToList();

                    if (ipv4Addresses.Any())
                    {
                        activeInterfaces.Add(networkInterface);
                        Debug.WriteLine($"Multi-NIC Discovery: Found active interface {networkInterface.Name} ({networkInterface.Description}) with {ipv4Addresses.Count} IPv4 addresses");
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, the adapters found so far are returned, possibly none. The caller
                // then relies on the general broadcast fallback.
                Debug.WriteLine($"Error discovering network interfaces: {ex.Message}");
            }

            return activeInterfaces;
        }

        /// <summary>
        /// Calculates the broadcast address for a specific network interface.
        /// </summary>
        /// <param name="networkInterface">The network interface to calculate broadcast for</param>
        /// <returns>IPAddress of the broadcast address, or null if unable to calculate</returns>
        private IPAddress GetBroadcastAddress(NetworkInterface networkInterface)
        {
            try
            {
                var ipProperties = networkInterface.GetIPProperties();
                var ipv4Addresses = ipProperties.UnicastAddresses
                    .Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    .ToList();

                foreach (var ipv4Info in ipv4Addresses)
                {
                    // Only the first IPv4 address with a known mask is used. Other addresses on
                    // the same adapter get no broadcast of their own.
                    if (ipv4Info.IPv4Mask != null)
                    {
                        // Calculate broadcast address: IP | (~subnet_mask)
                        var ipBytes = ipv4Info.Address.GetAddressBytes();
                        var maskBytes = ipv4Info.IPv4Mask.GetAddressBytes();
                        
                        var broadcastBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            broadcastBytes[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
                        }
                        
                        var broadcastAddress = new IPAddress(broadcastBytes);
                        Debug.WriteLine($"Multi-NIC Discovery: Calculated broadcast address {broadcastAddress} for {networkInterface.Name} (IP: {ipv4Info.Address}, Mask: {ipv4Info.IPv4Mask})");
                        return broadcastAddress;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error calculating broadcast address for {networkInterface.Name}: {ex.Message}");
            }

            // Null is returned when the adapter has no IPv4 address with a mask or the lookup
            // throws. Callers skip such adapters.
            return null;
        }

        /// <summary>
        /// Gets a detailed information about all discovered network interfaces for debugging.
        /// </summary>
        /// <returns>String containing detailed interface information</returns>
        public string GetNetworkInterfaceInfo()
        {
            var info = new List<string>();
            // If construction failed before the adapter list was set, _activeInterfaces is null
            // and no interfaces are reported.
            info.Add($"Multi-NIC Status: {_activeInterfaces?.Count ?? 0} active interfaces discovered");
            
            foreach (var networkInterface in _activeInterfaces ?? new List<NetworkInterface>())
            {
                try
                {
                    var ipProperties = networkInterface.GetIPProperties();
                    var ipv4Addresses = ipProperties.UnicastAddresses
                        .Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        .ToList();

                    // This recomputes the broadcast address rather than reusing a cached value, so
                    // the result reflects the adapter's current settings.
                    var broadcastAddress = GetBroadcastAddress(networkInterface);
                    
                    info.Add($"  - {networkInterface.Name}: {networkInterface.Description}");
                    info.Add($"    IPs: {string.Join(", ", ipv4Addresses.Select(addr => addr.Address))}");
                    info.Add($"    Broadcast: {broadcastAddress}");
                }
                catch (Exception ex)
                {
                    info.Add($"  - {networkInterface.Name}: Error getting info - {ex.Message}");
                }
            }

            return string.Join(Environment.NewLine, info);
        }
    }
}
