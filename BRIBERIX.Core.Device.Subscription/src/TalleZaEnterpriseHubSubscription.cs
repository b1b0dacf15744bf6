using BRIBERIX.Core.Helper.Agent;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Device.Subscription
{
    /// <summary>
    /// TalleZa Enterprise Hub for device subscription management
    /// Manages connections for a single customer
    /// </summary>
    public class TalleZaEnterpriseHubSubscription
    {
        private readonly HubConnection _hubConnection;
        private readonly string _customerApiKey;
        private readonly string _customerIdentifier;
        private readonly Dictionary<string, Action<Dictionary<string, object>>> _deviceSubscriptions;
        private readonly object _lockObject = new object();
        /// <summary>
        /// One gate per device: a SendResultToCaller reply names only the device that sent it, not
        /// the command it answers, so one command at a time waits on each device.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _commandGates = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Connection state of the subscription client
        /// </summary>
        public HubConnectionState ConnectionState => _hubConnection.State;

        /// <summary>
        /// Customer identifier for this subscription client
        /// </summary>
        public string CustomerIdentifier => _customerIdentifier;

        /// <summary>
        /// List of currently subscribed device hashes
        /// </summary>
        public IReadOnlyList<string> SubscribedDevices
        {
            get
            {
                lock (_lockObject)
                {
                    // A copy is taken under the lock so callers can enumerate it while
                    // subscriptions keep changing.
                    return _deviceSubscriptions.Keys.ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Initialize a subscription client for a specific customer
        /// </summary>
        /// <param name="customerApiKey">Customer's API key for authentication</param>
        /// <param name="customerIdentifier">Customer identifier/name</param>
        public TalleZaEnterpriseHubSubscription(string customerApiKey, string customerIdentifier)
        {
            // Both values must be non-blank, because the key is placed in the hub query string and
            // the identifier is sent with every command.
            if (string.IsNullOrWhiteSpace(customerApiKey))
                throw new ArgumentException("Customer API key cannot be null or empty", nameof(customerApiKey));

            if (string.IsNullOrWhiteSpace(customerIdentifier))
                throw new ArgumentException("Customer identifier cannot be null or empty", nameof(customerIdentifier));

            _customerApiKey = customerApiKey;
            _customerIdentifier = customerIdentifier;
            _deviceSubscriptions = new Dictionary<string, Action<Dictionary<string, object>>>();

            // Build SignalR connection
            _hubConnection = new HubConnectionBuilder()
                .WithUrl(ApiHelper.BaseAddress + $"/agentHub?apiKey={customerApiKey}")
                .Build();

            // Set up device data handler
            SetupDeviceDataHandler();

            LoggingHelper<TalleZaEnterpriseHubSubscription>.LogInformation(
                $"Initialized TalleZa Enterprise Hub Subscription for customer: {customerIdentifier}");
        }

        /// <summary>
        /// Start the SignalR connection and register with the hub
        /// </summary>
        public async Task StartConnectionAsync()
        {
            // Start runs only from Disconnected. Calling it while connected or connecting does
            // nothing.
            if (ConnectionState == HubConnectionState.Disconnected)
            {
                try
                {
                    LoggingHelper<TalleZaEnterpriseHubSubscription>.LogInformation(
                        $"Starting SignalR connection for customer {_customerIdentifier}");

                    await _hubConnection.StartAsync();
                    // Registration follows immediately after the connection starts. The data
                    // handler is attached once, when the connection is built.
                    await _hubConnection.InvokeAsync("RegisterAgent", _customerIdentifier);

                    LoggingHelper<TalleZaEnterpriseHubSubscription>.LogInformation(
                        $"Successfully registered customer {_customerIdentifier} with hub");
                }
                catch (Exception ex)
                {
                    LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                        $"Failed to start SignalR connection for customer {_customerIdentifier}: {ex.Message}");
                    // The error is rethrown so that the public methods' own catch blocks can turn
                    // it into false, null or an empty list.
                    throw;
                }
            }
        }

        /// <summary>
        /// Stop the SignalR connection
        /// </summary>
        public async Task StopConnectionAsync()
        {
            // Stop runs only from Connected. Errors during stop are logged and not rethrown.
            if (ConnectionState == HubConnectionState.Connected)
            {
                try
                {
                    LoggingHelper<TalleZaEnterpriseHubSubscription>.LogInformation(
                        $"Stopping SignalR connection for customer {_customerIdentifier}");

                    await _hubConnection.StopAsync();
                }
                catch (Exception ex)
                {
                    LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                        $"Error stopping connection for customer {_customerIdentifier}: {ex.Message}");
                }
            }
        }

        private async Task EnsureConnectionHealthAsync()
        {
            if (ConnectionState != HubConnectionState.Connected)
            {
                // StartConnectionAsync acts only when the state is Disconnected. In other
                // non-connected states this returns without starting or waiting.
                await StartConnectionAsync();
            }
            else
            {
                // Test the connection by attempting a light operation
                try
                {
                    // RegisterAgent doubles as a liveness probe. If it fails, the connection is
                    // stopped and started again.
                    await _hubConnection.InvokeAsync("RegisterAgent", _customerIdentifier);
                }
                catch (Exception ex)
                {
                    LoggingHelper<TalleZaEnterpriseHubSubscription>.LogWarning(
                        $"Connection health check failed for customer {_customerIdentifier}, reconnecting: {ex.Message}");

                    try
                    {
                        // Errors while stopping are ignored so that the restart is still
                        // attempted.
                        await _hubConnection.StopAsync();
                    }
                    catch { }

                    await StartConnectionAsync();
                }
            }
        }

        /// <summary>
        /// Subscribe to device data from a specific device
        /// </summary>
        /// <param name="deviceHash">Hash identifier of the device</param>
        /// <param name="dataHandler">Action to handle incoming device data</param>
        /// <returns>True if subscription successful, false if failed</returns>
        public async Task<bool> SubscribeToDeviceAsync(string deviceHash, Action<Dictionary<string, object>> dataHandler)
        {
            if (string.IsNullOrWhiteSpace(deviceHash))
                throw new ArgumentException("Device hash cannot be null or empty", nameof(deviceHash));

            if (dataHandler == null)
                throw new ArgumentNullException(nameof(dataHandler));

            try
            {
                await EnsureConnectionHealthAsync();

                // First verify the device exists and is accessible
                var deviceInfo = await GetDeviceInfoAsync(deviceHash);
                // A null result means the info request failed, timed out or could not be parsed.
                // In that case no handler is stored and no subscribe command is sent.
                if (deviceInfo == null)
                {
                    LoggingHelper<TalleZaEnterpriseHubSubscription>.LogWarning(
                        $"Device {deviceHash} not found or not accessible for customer {_customerIdentifier}");
                    return false;
                }

                // Store the callback for this device
                lock (_lockObject)
                {
                    // The indexer replaces any earlier handler for the same hash, so each device
                    // has at most one handler.
                    _deviceSubscriptions[deviceHash] = dataHandler;
                }

                // Send subscription request to the device agent
                var subscriptionRequest = new Dictionary<string, string>
                {
                    {"Caller", _customerIdentifier},
                    {"Command", "SubscribeToDeviceData"},
                    {"DeviceHash", deviceHash},
                    {"CustomerApiKey", _customerApiKey}
                };

                // The handler is stored before the command goes out. If sending throws, the method
                // returns false, but the stored handler stays in place.
                await SendDeviceCommandAsync(deviceHash, subscriptionRequest);

                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogInformation(
                    $"Successfully subscribed customer {_customerIdentifier} to device {deviceHash}");

                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                    $"Failed to subscribe to device {deviceHash} for customer {_customerIdentifier}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Unsubscribe from device data
        /// </summary>
        /// <param name="deviceHash">Hash identifier of the device</param>
        /// <returns>True if unsubscription successful, false if failed</returns>
        public async Task<bool> UnsubscribeFromDeviceAsync(string deviceHash)
        {
            if (string.IsNullOrWhiteSpace(deviceHash))
                throw new ArgumentException("Device hash cannot be null or empty", nameof(deviceHash));

            try
            {
                await EnsureConnectionHealthAsync();

                lock (_lockObject)
                {
                    // The handler is removed before the unsubscribe command is sent. Data arriving
                    // after this point is dropped even if the command later fails.
                    _deviceSubscriptions.Remove(deviceHash);
                }

                // Send unsubscription request to the device agent
                var unsubscriptionRequest = new Dictionary<string, string>
                {
                    {"Caller", _customerIdentifier},
                    {"Command", "UnsubscribeFromDeviceData"},
                    {"DeviceHash", deviceHash},
                    {"CustomerApiKey", _customerApiKey}
                };
                await SendDeviceCommandAsync(deviceHash, unsubscriptionRequest);

                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogInformation(
                    $"Successfully unsubscribed customer {_customerIdentifier} from device {deviceHash}");

                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                    $"Failed to unsubscribe from device {deviceHash} for customer {_customerIdentifier}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get list of available devices for the customer
        /// </summary>
        /// <returns>List of device information dictionaries</returns>
        public async Task<List<Dictionary<string, object>>> GetAvailableDevicesAsync()
        {
            try
            {
                await EnsureConnectionHealthAsync();

                // Get all agents for this customer via HTTP API
                // Agents that give no device info are left out, so the list can be shorter than
                // the agent count, or empty.
                var availableAgents = await HttpHelper.GetAllAgents(_customerApiKey);

                var deviceList = new List<Dictionary<string, object>>();

                foreach (var agent in availableAgents)
                {
                    // Devices are queried one at a time, and each query may wait up to 15000 ms.
                    // For example, 4 silent agents make this call take about 60 seconds before the
                    // list returns.
                    var deviceInfo = await GetDeviceInfoAsync(agent.Hash);
                    if (deviceInfo != null)
                    {
                        deviceList.Add(deviceInfo);
                    }
                }

                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogInformation(
                    $"Found {deviceList.Count} available devices for customer {_customerIdentifier}");

                return deviceList;
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                    $"Failed to get available devices for customer {_customerIdentifier}: {ex.Message}");
                return new List<Dictionary<string, object>>();
            }
        }

        /// <summary>
        /// Send a command to a specific device and wait for response
        /// </summary>
        /// <param name="deviceHash">Target device hash</param>
        /// <param name="messageRequest">Command request</param>
        /// <param name="timeoutMilliseconds">Timeout in milliseconds</param>
        /// <returns>Response from the device or null if timeout/error</returns>
        public async Task<Dictionary<string, object>> SendDeviceCommandAsync(
            string deviceHash,
            Dictionary<string, string> messageRequest,
            int timeoutMilliseconds = 30000)
        {
            // A fresh completion source is created for each call, and a second command to the same
            // device waits at its gate until the first has its reply or has timed out, so separate
            // commands never share a result.
            var messageReceived = new TaskCompletionSource<Dictionary<string, object>>();

            await EnsureConnectionHealthAsync();
            var commandGate = _commandGates.GetOrAdd(deviceHash, _ => new SemaphoreSlim(1, 1));
            await commandGate.WaitAsync();

            // The reply handler is registered before the command is sent, so a fast reply is not
            // missed. Only replies whose sender hash equals deviceHash, ignoring case, can
            // complete this call.
            var replyHandler = _hubConnection.On<string, string>(SubscriptionMessageEnum.SendResultToCaller, (agentHashMessageFrom, message) =>
            {
                if (agentHashMessageFrom.Equals(deviceHash, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var response = JsonConvert.DeserializeObject<Dictionary<string, object>>(message);
                        // TrySetResult lets the first matching reply win; any later replies for
                        // the same device leave the result unchanged.
                        messageReceived.TrySetResult(response);
                    }
                    catch (Exception parseEx)
                    {
                        LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                            $"Failed to parse device response: {message}\nException: {parseEx}");
                        messageReceived.TrySetException(parseEx);
                    }
                }
            });
            try
            {
                // Send command
                var serializedMessage = JsonConvert.SerializeObject(messageRequest);
                // The key goes with this send, so other instances' keys never reach it.
                await HttpHelper.Send(new SendAgentMessageRequest()
                {
                    Caller = _customerIdentifier,
                    AgentHash = deviceHash,
                    Method = SubscriptionMessageEnum.ReceiveDirectMessage,
                    Level = 1,
                    Message = serializedMessage
                }, _customerApiKey);

                // Wait for response with timeout
                var completedTask = await Task.WhenAny(messageReceived.Task, Task.Delay(timeoutMilliseconds));

                if (completedTask == messageReceived.Task)
                {
                    // The task has already completed at this point, so Result does not block. A
                    // parse failure set through TrySetException is thrown here wrapped in an
                    // AggregateException.
                    return messageReceived.Task.Result;
                }
                else
                {
                    // The timeout propagates to the caller. GetDeviceInfoAsync and
                    // GetCurrentScaleReadingAsync turn it into a null return, while subscribe and
                    // unsubscribe turn it into false.
                    throw new TimeoutException(
                        $"Timeout waiting for response from device {deviceHash}.");
                }
            }
            finally
            {
                replyHandler.Dispose();
                commandGate.Release();
            }
        }

        /// <summary>
        /// Get device information
        /// </summary>
        /// <param name="deviceHash">Device hash identifier</param>
        /// <returns>Device information dictionary</returns>
        public async Task<Dictionary<string, object>> GetDeviceInfoAsync(string deviceHash)
        {
            try
            {
                var deviceInfoRequest = new Dictionary<string, string>
                {
                    { "Caller", _customerIdentifier },
                    { "Command", "GetDeviceInfo" },
                    { "DeviceHash", deviceHash }
                };

                var response = await SendDeviceCommandAsync(deviceHash, deviceInfoRequest, 15000);
                return response;
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                    $"Failed to get device info for {deviceHash}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get current scale reading from a specific device
        /// </summary>
        /// <param name="deviceHash">Device hash identifier</param>
        /// <returns>Current scale reading or null if failed</returns>
        public async Task<Dictionary<string, object>> GetCurrentScaleReadingAsync(string deviceHash)
        {
            try
            {
                var scaleReadingRequest = new Dictionary<string, string>
                {
                    { "Caller", _customerIdentifier },
                    { "Command", "GetCurrentScaleReading" },
                    { "DeviceHash", deviceHash }
                };

                var response = await SendDeviceCommandAsync(deviceHash, scaleReadingRequest, 10000);
                return response;
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                    $"Failed to get scale reading from device {deviceHash}: {ex.Message}");
                return null;
            }
        }

        private void SetupDeviceDataHandler()
        {
            // Handle incoming device data notifications
            _hubConnection.On<string, string>("ReceiveDeviceData", (deviceHash, data) =>
            {
                try
                {
                    Action<Dictionary<string, object>> handler = null;
                    lock (_lockObject)
                    {
                        // Only the lookup runs under the lock. The handler is called outside it,
                        // so a slow handler does not hold up subscribe or unsubscribe.
                        _deviceSubscriptions.TryGetValue(deviceHash, out handler);
                    }

                    // Data for devices with no stored handler is dropped without any log entry.
                    if (handler != null)
                    {
                        // The handler sees these payload fields plus three added keys. The added
                        // keys overwrite any payload fields with the same names.
                        var deviceData = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);

                        // Add metadata
                        deviceData["source_device_hash"] = deviceHash;
                        deviceData["received_timestamp"] = DateTime.UtcNow;
                        deviceData["customer_identifier"] = _customerIdentifier;

                        // Exceptions thrown by the handler are caught below and logged. They are
                        // never passed back into the hub connection.
                        handler(deviceData);
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                        $"Error processing device data from {deviceHash}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// This returns the Caller entry when it is present and not blank. Otherwise, including
        /// when the request is null, it returns defaultValue.
        /// </summary>
        private string GetSafeCaller(Dictionary<string, string> messageRequest, string defaultValue = "UNKNOWN")
        {
            return messageRequest != null &&
                   messageRequest.TryGetValue("Caller", out var caller) &&
                   !string.IsNullOrWhiteSpace(caller)
                ? caller
                : defaultValue;
        }

        /// <summary>
        /// Properly dispose of the subscription client
        /// </summary>
        public async Task DisposeAsync()
        {
            try
            {
                // Unsubscribe from all devices
                var subscribedDevices = SubscribedDevices.ToList();
                foreach (var deviceHash in subscribedDevices)
                {
                    // Each unsubscribe reports failure as false rather than throwing, so one
                    // failed device does not stop the rest.
                    await UnsubscribeFromDeviceAsync(deviceHash);
                }

                await StopConnectionAsync();
                // The connection is disposed only after it has been stopped. An error at any step
                // is logged here and not rethrown.
                await _hubConnection.DisposeAsync();

                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogInformation(
                    $"Disposed TalleZa Enterprise Hub Subscription for customer {_customerIdentifier}");
            }
            catch (Exception ex)
            {
                LoggingHelper<TalleZaEnterpriseHubSubscription>.LogError(
                    $"Error disposing subscription client for customer {_customerIdentifier}: {ex.Message}");
            }
        }
    }
}
