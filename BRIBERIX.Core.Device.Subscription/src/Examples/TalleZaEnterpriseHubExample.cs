using System;
using System.Collections.Generic;
using BRIBERIX.Core.Helper.Api;
using System.Threading.Tasks;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Device.Subscription.Examples;

/// <summary>
/// Example demonstrating TalleZa Enterprise Hub subscription functionality
/// Shows how external customers can subscribe to real-time data feeds through TalleZa Hub
/// </summary>
public class TalleZaEnterpriseHubExample
{
    /// <summary>
    /// One shared subscription per example instance; each method starts it and then stops or
    /// disposes it, so methods are meant to run one at a time.
    /// </summary>
    private readonly TalleZaEnterpriseHubSubscription _hubSubscription;
    private readonly string _customerApiKey;
    private readonly string _customerIdentifier;

    public TalleZaEnterpriseHubExample(string customerApiKey, string customerIdentifier)
    {
        _customerApiKey = customerApiKey;
        _customerIdentifier = customerIdentifier;
        _hubSubscription = new TalleZaEnterpriseHubSubscription(customerApiKey, customerIdentifier);
    }

    /// <summary>
    /// Complete example showing customer connecting to hub and subscribing to scale data
    /// </summary>
    public async Task RunCompleteExampleAsync()
    {
        try
        {
            LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"Starting TalleZa Enterprise Hub example for {_customerIdentifier}");

            // 1. Start connection to TalleZa Hub
            await _hubSubscription.StartConnectionAsync();
            LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation("✓ Connected to TalleZa Hub");

            // 2. Get list of available devices for this API key
            var availableDevices = await _hubSubscription.GetAvailableDevicesAsync();
            LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"✓ Found {availableDevices.Count} available devices");

            // An empty list ends the run early without stopping the connection that was just
            // started.
            if (availableDevices.Count == 0)
            {
                LoggingHelper<TalleZaEnterpriseHubExample>.LogWarning("No devices available for this API key. Please check your subscription.");
                return;
            }

            // 3. Subscribe to the first available device
            var firstDevice = availableDevices[0];
            // Devices come back as dictionaries; a missing or null "Hash" skips subscription but
            // still reaches the disconnect below.
            var deviceHash = firstDevice["Hash"]?.ToString();

            if (!string.IsNullOrEmpty(deviceHash))
            {
                LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"✓ Subscribing to device: {deviceHash}");
                
                var subscribed = await _hubSubscription.SubscribeToDeviceAsync(deviceHash, OnScaleDataReceived);
                if (subscribed)
                {
                    LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation("✓ Successfully subscribed to device data");
                    
                    // Get current scale reading
                    var currentReading = await _hubSubscription.GetCurrentScaleReadingAsync(deviceHash);
                    // A null reading is skipped silently; the subscription continues.
                    if (currentReading != null)
                    {
                        LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"✓ Current scale reading: {currentReading}");
                    }

                    // Listen for real-time updates for 30 seconds
                    LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation("✓ Listening for real-time scale data... (Press any key to stop)");
                    
                    // Wait for 30 seconds
                    await Task.Delay(30000);

                    // Unsubscribe from device
                    await _hubSubscription.UnsubscribeFromDeviceAsync(deviceHash);
                    LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation("✓ Unsubscribed from device");
                }
                else
                {
                    LoggingHelper<TalleZaEnterpriseHubExample>.LogError("✗ Failed to subscribe to device");
                }
            }

            // 4. Clean up connection
            await _hubSubscription.StopConnectionAsync();
            LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation("✓ Disconnected from hub");
        }
        catch (Exception ex)
        {
            LoggingHelper<TalleZaEnterpriseHubExample>.LogError($"Error in complete example: {ex.Message}");
        }
    }

    /// <summary>
    /// Example showing how to subscribe to multiple devices simultaneously
    /// </summary>
    public async Task SubscribeToMultipleDevicesExampleAsync()
    {
        try
        {
            await _hubSubscription.StartConnectionAsync();

            var availableDevices = await _hubSubscription.GetAvailableDevicesAsync();
            
            LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"Subscribing to {availableDevices.Count} devices simultaneously");

            // Subscribe to all available devices
            foreach (var device in availableDevices)
            {
                var deviceHash = device["Hash"]?.ToString();
                if (!string.IsNullOrEmpty(deviceHash))
                {
                    // The lambda captures this iteration's deviceHash, so each handler labels data
                    // with its own device rather than reading it from the payload.
                    await _hubSubscription.SubscribeToDeviceAsync(deviceHash, (scaleData) => 
                    {
                        OnScaleDataReceived(scaleData, deviceHash);
                    });
                }
            }

            LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation("Subscribed to all devices. Listening for data...");

            // Listen for 60 seconds
            await Task.Delay(60000);

            // Clean up
            await _hubSubscription.DisposeAsync();
        }
        catch (Exception ex)
        {
            LoggingHelper<TalleZaEnterpriseHubExample>.LogError($"Error in multiple devices example: {ex.Message}");
        }
    }

    /// <summary>
    /// Example showing device information and capabilities
    /// </summary>
    public async Task DeviceInformationExampleAsync()
    {
        try
        {
            await _hubSubscription.StartConnectionAsync();

            var availableDevices = await _hubSubscription.GetAvailableDevicesAsync();

            // Devices are queried one after another; one failed call ends the loop and skips the
            // stop below.
            foreach (var device in availableDevices)
            {
                var deviceHash = device["Hash"]?.ToString();
                if (!string.IsNullOrEmpty(deviceHash))
                {
                    var deviceInfo = await _hubSubscription.GetDeviceInfoAsync(deviceHash);
                    LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"Device {deviceHash} Info: {deviceInfo}");

                    var scaleReading = await _hubSubscription.GetCurrentScaleReadingAsync(deviceHash);
                    LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"Device {deviceHash} Current Reading: {scaleReading}");
                }
            }

            await _hubSubscription.StopConnectionAsync();
        }
        catch (Exception ex)
        {
            LoggingHelper<TalleZaEnterpriseHubExample>.LogError($"Error in device information example: {ex.Message}");
        }
    }

    /// <summary>
    /// Handler for received scale data
    /// </summary>
    private void OnScaleDataReceived(System.Collections.Generic.Dictionary<string, object> scaleData)
    {
        // Falls back to the payload's source_device_hash, then to "Unknown" when it is absent.
        OnScaleDataReceived(scaleData, scaleData.GetValueOrDefault("source_device_hash")?.ToString() ?? "Unknown");
    }

    /// <summary>
    /// Handler for received scale data with device hash
    /// </summary>
    private void OnScaleDataReceived(System.Collections.Generic.Dictionary<string, object> scaleData, string deviceHash)
    {
        try
        {
            // Missing keys get display defaults only: "N/A" weight, "lbs" unit, current UTC time,
            // unstable. These defaults are not written back into scaleData.
            var weight = scaleData.ContainsKey("weight") ? scaleData["weight"] : "N/A";
            var unit = scaleData.ContainsKey("unit") ? scaleData["unit"] : "lbs";
            var timestamp = scaleData.ContainsKey("received_timestamp") ? scaleData["received_timestamp"] : DateTime.UtcNow;
            var stable = scaleData.ContainsKey("stable") ? scaleData["stable"] : false;

            LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"📊 Scale Data from {deviceHash}: Weight={weight} {unit}, Stable={stable}, Time={timestamp}");

            // Process the data according to your business logic
            ProcessScaleData(deviceHash, scaleData);
        }
        catch (Exception ex)
        {
            LoggingHelper<TalleZaEnterpriseHubExample>.LogError($"Error processing scale data from {deviceHash}: {ex.Message}");
        }
    }

    /// <summary>
    /// Your business logic for processing scale data
    /// </summary>
    private void ProcessScaleData(string deviceHash, System.Collections.Generic.Dictionary<string, object> scaleData)
    {
        // Example: Log to your system
        LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"Processing scale data for customer business logic...");

        // Example: Alert on high readings
        if (scaleData.ContainsKey("weight") && double.TryParse(scaleData["weight"].ToString(), out var weight))
        {
            // Treated as pounds: 80000 lbs is 40 short tons. Readings from 100 up to 80000 log
            // nothing.
            if (weight > 80000) // 40 tons
            {
                LoggingHelper<TalleZaEnterpriseHubExample>.LogWarning($"⚠️ ALERT: Heavy load detected on device {deviceHash}: {weight} lbs");
            }
            else if (weight < 100) // Near zero
            {
                LoggingHelper<TalleZaEnterpriseHubExample>.LogInformation($"ℹ️ INFO: Scale appears empty on device {deviceHash}: {weight} lbs");
            }
        }
    }

    /// <summary>
    /// Your static method to get initialized instance
    /// </summary>
    public static TalleZaEnterpriseHubExample CreateExample(string customerApiKey, string customerName)
    {
        return new TalleZaEnterpriseHubExample(customerApiKey, customerName);
    }

    /// <summary>
    /// Simple usage example your customers can follow
    /// </summary>
    public static async Task RunQuickDemoAsync()
    {
        // Your customer creates instance with their API key
        var example = CreateExample("DEMO_API_KEY_12345", "Demo Customer Inc.");
        
        // Run the complete example
        await example.RunCompleteExampleAsync();
    }
}
