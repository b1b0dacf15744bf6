using System.Diagnostics;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Logging;

namespace BRIBERIX.Core.Helper;

/// <summary>
/// Network values and calls shared by the HTTP helpers and the WebSocket server.
/// </summary>
public class NetworkHelper
{
    /// <summary>
    /// UDP port on which the WebSocket server's discovery request and reply travel.
    /// </summary>
    public const int LOCAL_UDP_DISCOVERY_PORT = 58773;

    /// <summary>
    /// Asks the lookup service named by the setting "PublicIpLookupAddress" (an address that answers
    /// with the caller's IP as plain text) for this machine's public IP. Null when the setting is not
    /// given or the lookup fails.
    /// </summary>
    public static async Task<string?> GetPublicIpAddressAsync()
    {
        var lookupAddress = ApiHelper.Setting("PublicIpLookupAddress");
        if (string.IsNullOrEmpty(lookupAddress)) return null;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            return (await client.GetStringAsync(lookupAddress).ConfigureAwait(false)).Trim();
        }
        catch (Exception ex)
        {
            LoggingHelper<NetworkHelper>.LogWarning($"Public IP lookup failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reserves http://+:{port}/ws/ for every user with netsh, so HttpListener can listen on it
    /// without administrator rights. Windows only; elsewhere nothing needs reserving.
    /// </summary>
    public static void RegisterUrlAcl(int port)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh", $"http add urlacl url=http://+:{port}/ws/ user=Everyone")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
            });
            var output = process?.StandardOutput.ReadToEnd();
            process?.WaitForExit();
            LoggingHelper<NetworkHelper>.LogInformation($"netsh urlacl for port {port}: {output?.Trim()}");
        }
        catch (Exception ex)
        {
            LoggingHelper<NetworkHelper>.LogWarning($"netsh urlacl for port {port} failed: {ex.Message}");
        }
    }
}
