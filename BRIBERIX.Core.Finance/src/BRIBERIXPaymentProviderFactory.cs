/*
 * Builds payment provider objects from settings held in one configuration. The constructor loads
 * the first JSON settings file it finds among several candidate paths and layers any supplied
 * configuration on top. CreateProvider(providerType) reads that type's keys into a
 * PaymentProviderConfiguration and passes it to the two-argument overload, which picks the
 * concrete provider class. Callers that already hold a configuration can call the two-argument
 * overload directly and skip the settings lookup.
 */
using BRIBERIX.Core.Finance.Providers;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Finance
{
    /// <summary>
    /// Factory for creating payment provider instances
    /// </summary>
    public class BRIBERIXPaymentProviderFactory : IDRTPaymentProviderFactory
    {
        /// <summary>
        /// Built once in the constructor and read on every CreateProvider call, so each new
        /// provider sees the values current at that moment, including file edits picked up through
        /// reloadOnChange.
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// If the configuration is null and no candidate file exists, the configuration is empty
        /// and every key lookup below falls back to its default.
        /// </summary>
        public BRIBERIXPaymentProviderFactory(IConfiguration? configuration = null)
        {
            var builder = new ConfigurationBuilder();

            // Try different possible locations for the config file
            var configFilePaths = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"),
                Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "BRIBERIX.Core.Finance", "appsettings.json"),
                Path.Combine(Directory.GetCurrentDirectory(), "..", "BRIBERIX.Core.Finance", "appsettings.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings-finance.json"),
                Path.Combine(Directory.GetCurrentDirectory(), "appsettings-finance.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "BRIBERIX.Core.Finance", "appsettings-finance.json"),
                Path.Combine(Directory.GetCurrentDirectory(), "..", "BRIBERIX.Core.Finance", "appsettings-finance.json")
            };

            bool configFileLoaded = false;

            // Paths are tried in array order, and the loop stops at the first file added, so at
            // most one settings file is used.
            foreach (var configFilePath in configFilePaths)
            {
                if (File.Exists(configFilePath))
                {
                    try
                    {
                        builder.AddJsonFile(configFilePath, optional: false, reloadOnChange: true);
                        configFileLoaded = true;
                        break;
                    }
                    catch (Exception)
                    {
                        // Continue trying other paths
                        continue;
                    }
                }
            }

            // Add any provided configuration on top of the file settings
            if (configuration != null)
            {
                // Because this is added after the file, a key present in both takes its value from
                // the supplied configuration.
                builder.AddConfiguration(configuration);
            }

            _configuration = builder.Build();
        }

        public IDRTPaymentProvider CreateProvider(PaymentProviderType providerType)
        {
            // A missing key gives an empty string rather than null. Types without a case here
            // throw ArgumentException before reaching the second overload, so
            // CreateProvider(PaymentProviderType.Square) reports an unsupported type rather than
            // NotImplementedException.
            var configuration = providerType switch
            {
                PaymentProviderType.Fiserv => new PaymentProviderConfiguration
                {
                    ApiUrl = _configuration["Fiserv:Account:GatewayURL"] ?? "",
                    TerminalApiUrl = _configuration["Fiserv:Account:TerminalURL"] ?? "",
                    ApiKey = _configuration["Fiserv:Account:AuthKey"] ?? "",
                    Username = _configuration["Fiserv:Account:User"] ?? "",
                    Password = _configuration["Fiserv:Account:Pass"] ?? "",
                    MerchantId = _configuration["Fiserv:Account:Merchid"] ?? "",
                    HSN = _configuration["Fiserv:Account:Hsn"] ?? ""
                },
                PaymentProviderType.PayJunction => new PaymentProviderConfiguration
                {
                    ApiUrl = _configuration["PayJunction:Account:Url"] ?? "",
                    ApiKey = _configuration["PayJunction:Application:ApplicationKeyValue"] ?? "",
                    ApiSecret = "",
                    Username = _configuration["PayJunction:Account:User"] ?? "",
                    Password = _configuration["PayJunction:Account:Pass"] ?? "",
                    ApplicationKey = _configuration["PayJunction:Application:ApplicationKeyValue"] ?? ""
                },
                PaymentProviderType.Stripe => new PaymentProviderConfiguration
                {
                    ApiKey = _configuration["Stripe:SecretKey"] ?? "",
                    ApiUrl = _configuration["Stripe:ApiBase"] ?? "https://api.stripe.com",
                    PublishableKey = _configuration["Stripe:PublishableKey"] ?? ""
                },
                _ => throw new ArgumentException($"Unsupported payment provider type: {providerType}")
            };

            return CreateProvider(providerType, configuration);
        }

        public IDRTPaymentProvider CreateProvider(PaymentProviderType providerType, PaymentProviderConfiguration configuration)
        {
            // Each call returns a new provider instance. Square and PayPal throw
            // NotImplementedException only when reached through this overload.
            return providerType switch
            {
                PaymentProviderType.PayJunction => new PayJunctionPaymentProvider(configuration, null),
                PaymentProviderType.Fiserv => new FiservPaymentProvider(configuration),
                PaymentProviderType.Stripe => new StripePaymentProvider(configuration),
                PaymentProviderType.Square => throw new NotImplementedException("Square provider not yet implemented"),
                PaymentProviderType.PayPal => throw new NotImplementedException("PayPal provider not yet implemented"),
                _ => throw new ArgumentException($"Unsupported payment provider type: {providerType}")
            };
        }

        /// <summary>
        /// Lists the types that both CreateProvider overloads can build, as a new array on each
        /// call.
        /// </summary>
        public IEnumerable<PaymentProviderType> GetAvailableProviders()
        {
            return new[]
            {
                PaymentProviderType.PayJunction,
                PaymentProviderType.Fiserv,
                PaymentProviderType.Stripe
            };
        }

        public PaymentProviderType GetDefaultProvider()
        {
            // The default is in GetAvailableProviders, so creating it never reaches the throwing
            // branches.
            return PaymentProviderType.PayJunction;
        }
    }
}
