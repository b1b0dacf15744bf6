using System;
using System.Net.Http;
using System.Threading.Tasks;
using BRIBERIX.Core.Agent.Runtime;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Agent.Jobs.MELTEREN;

/// <summary>
/// Job to ping a payment provider device and test connection.
/// This job creates a payment service using the source provider and tests the connection by calling TestConnectionAsync.
/// </summary>
public class PingProviderDeviceJob : BaseJob
{
    /// <summary>
    /// Initializes a new instance of the PingProviderDeviceJob class.
    /// </summary>
    /// <param name="agentHash">The agent hash for authentication.</param>
    /// <param name="configuration">The configuration instance for accessing application settings.</param>
    public PingProviderDeviceJob(string agentHash, IConfigurationRoot configuration) : base(agentHash, configuration) { }

    private BRIBERIX.Core.Finance.BRIBERIXPaymentProviderFactory? _providerFactory;

    /// <summary>
    /// Tick method - contains the device ping logic.
    /// </summary>
    public override async Task Tick()
    {
        LogJobInformation("PingProviderDeviceJob is running.", true);

        // The running check comes after the first log line, so an overlapping tick still logs that
        // it ran before returning without doing anything.
        if (IsRunning) return;
        StartTick(true);

        try
        {
            // Parameters are refreshed before any key is read so server-side edits take effect on
            // this tick; a failed refresh is logged inside and the tick goes on with the existing
            // values.
            await RefreshParameters();

            // Get the payment provider from job parameters
            var paymentProvider = Parameters?.ContainsKey("paymentProvider") == true ? Parameters["paymentProvider"] : null;

            // Checked before the enum parse so a missing value gets the list of valid providers,
            // while an unknown name gets the separate invalid-type error.
            if (string.IsNullOrWhiteSpace(paymentProvider))
            {
                LogJobError("paymentProvider parameter is missing. Valid values: PayJunction, Fiserv, Stripe, Square, PayPal.", true);
                return;
            }

            // Get device identifier parameters
            var deviceIdentifier = Parameters?.ContainsKey("defaultDeviceIdentifier") == true && !string.IsNullOrWhiteSpace(Parameters["defaultDeviceIdentifier"])
                ? Parameters["defaultDeviceIdentifier"]
                : "portal";

            // A key that is present but empty keeps its empty string here, so the log below shows
            // an empty value rather than "Not specified"; only a missing key reads as null.
            var terminalId = Parameters?.ContainsKey("terminalId") == true ? Parameters["terminalId"] : null;
            var smartTerminalId = Parameters?.ContainsKey("smartTerminalId") == true ? Parameters["smartTerminalId"] : null;

            // Test connection to the payment provider device
            LogJobInformation("Testing connection to payment provider: " + paymentProvider, true);
            LogJobInformation("Device identifier: " + deviceIdentifier, true);
            LogJobInformation("Terminal ID: " + (terminalId ?? "Not specified"), true);
            LogJobInformation("Smart Terminal ID: " + (smartTerminalId ?? "Not specified"), true);

            // Parse provider type
            if (!Enum.TryParse<BRIBERIX.Core.Finance.PaymentProviderType>(paymentProvider, true, out var providerType))
            {
                // Parsing ignores case, so "fiserv" and "Fiserv" both resolve to the same provider
                // type.
                LogJobError($"Invalid payment provider type: {paymentProvider}. Cannot test connection.", true);
                return;
            }

            // Create factory and payment service; the factory watches its settings file, so one
            // factory serves every tick of this job.
            _providerFactory ??= new BRIBERIX.Core.Finance.BRIBERIXPaymentProviderFactory(Configuration);
            var paymentService = new BRIBERIX.Core.Finance.BRIBERIXPaymentService(_providerFactory);

            LogJobInformation($"Created payment service for provider: {paymentProvider}", true);

            // Test the connection to the payment provider
            LogJobInformation($"Initiating connection test to {paymentProvider}...", true);

            // A false result is a failed test; an exception thrown here is caught below and logged
            // with its message only.
            var connectionTest = await paymentService.TestConnectionAsync(providerType);

            if (connectionTest)
            {
                LogJobInformation($"SUCCESS: Connection test to {paymentProvider} passed.", true);
            }
            else
            {
                // Extra diagnostics are only written for Fiserv; other providers log just this
                // line.
                LogJobError($"FAILED: Connection test to {paymentProvider} failed.", true);
                
                // Log diagnostics for failed connections
                if (providerType == BRIBERIX.Core.Finance.PaymentProviderType.Fiserv)
                {
                    // Log Fiserv configuration with secrets masked
                    var fiservConfig = new[]
                    {
                        $"GatewayURL: {Configuration["Fiserv:Account:GatewayURL"]}",
                        $"TerminalURL: {Configuration["Fiserv:Account:TerminalURL"]}",
                        $"User: {Configuration["Fiserv:Account:User"]}",
                        $"Pass: {(string.IsNullOrEmpty(Configuration["Fiserv:Account:Pass"]) ? "(empty)" : "***MASKED***")}",
                        $"Merchid: {Configuration["Fiserv:Account:Merchid"]}",
                        $"AuthKey: {(string.IsNullOrEmpty(Configuration["Fiserv:Account:AuthKey"]) ? "(empty)" : "***MASKED***")}",
                        $"HSN: {Configuration["Fiserv:Account:Hsn"]}"
                    };
                    
                    // Password and auth key are never printed, only whether they are empty or set;
                    // the other Fiserv settings are logged as stored.
                    foreach (var line in fiservConfig)
                    {
                        LogJobError($"FISERV CONFIG: {line}", true);
                    }
                    
                    // Log all job parameters for debugging
                    LogJobError("Job Parameters:", true);
                    // Every job parameter is written out in full, including values no masking has
                    // been applied to.
                    foreach (var param in Parameters)
                    {
                        LogJobError($"  {param.Key}: {param.Value}", true);
                    }
                }
            }

            LogJobInformation($"PingProviderDeviceJob completed for provider: {paymentProvider}", true);
        }
        catch (Exception ex)
        {
            LogJobError("Error occurred during PingProviderDeviceJob operation: " + ex.Message, true);
        }
        finally
        {
            // Runs on every path after StartTick, including early returns and exceptions, so the
            // running state is always released.
            EndTick(true);
        }
    }

    /// <summary>
    /// Refreshes job parameters from the portal API to ensure we have the latest configuration.
    /// </summary>
    private async Task RefreshParameters()
    {
        try
        {
            // Without a positive job id there is nothing to fetch, so the values already loaded
            // stay in use.
            if (JobId <= 0)
            {
                LogJobError("JobId is not set or invalid. Cannot refresh parameters.", true);
                return;
            }

            // Call GetJob from HttpHelper to get the latest job information
            var job = await BRIBERIX.Core.Helper.Http.HttpHelper.GetJob(JobId);

            if (job?.Parameters == null)
            {
                LogJobWarning($"Job or job parameters are null. Using existing parameters.", true);
                return;
            }

            // Locally update Parameters dictionary
            if (Parameters != null)
            {
                // Update paymentProvider
                if (job.Parameters.TryGetValue("paymentProvider", out var paymentProvider))
                {
                    // A blank provider from the server is ignored so it cannot overwrite a usable
                    // local value.
                    if (!string.IsNullOrWhiteSpace(paymentProvider))
                    {
                        Parameters["paymentProvider"] = paymentProvider;
                        LogJobInformation($"Updated paymentProvider parameter: {paymentProvider}", true);
                    }
                }

                // Update terminalId if provided
                if (job.Parameters.TryGetValue("terminalId", out var terminalId))
                {
                    // Unlike the provider, a present terminal id always overwrites, with null
                    // stored as an empty string, which lets the server clear it.
                    Parameters["terminalId"] = terminalId ?? string.Empty;
                    LogJobInformation($"Updated terminalId parameter: {terminalId ?? "empty"}", true);
                }

                // Update smartTerminalId if provided
                if (job.Parameters.TryGetValue("smartTerminalId", out var smartTerminalId))
                {
                    Parameters["smartTerminalId"] = smartTerminalId ?? string.Empty;
                    LogJobInformation($"Updated smartTerminalId parameter: {smartTerminalId ?? "empty"}", true);
                }


                // Update defaultDeviceIdentifier if provided
                if (job.Parameters.TryGetValue("defaultDeviceIdentifier", out var deviceIdentifier))
                {
                    // An empty device identifier stored here still falls back to "portal" when the
                    // tick reads it.
                    Parameters["defaultDeviceIdentifier"] = deviceIdentifier ?? string.Empty;
                    LogJobInformation($"Updated defaultDeviceIdentifier parameter: {deviceIdentifier ?? "empty"}", true);
                }
            }
            else
            {
                LogJobWarning("Local Parameters dictionary is null. Cannot update parameters.", true);
            }
        }
        catch (HttpRequestException ex)
        {
            LogJobError("HTTP error refreshing parameters: " + ex.Message + ". Using existing parameters.", true);
            // Continue with existing parameters
        }
        catch (TaskCanceledException ex)
        {
            LogJobError("Timeout error refreshing parameters: " + ex.Message + ". Using existing parameters.", true);
            // Continue with existing parameters
        }
        catch (Exception ex)
        {
            // Every failure is swallowed so a refresh problem never stops the connection test.
            LogJobError("Unexpected error refreshing parameters: " + ex.Message + ". Using existing parameters.", true);
            // Continue with existing parameters
        }
    }
}
