using BRIBERIX.Core.Finance.Providers;

namespace BRIBERIX.Core.Finance
{
    /// <summary>
    /// Main BRIBERIX payment service that uses the provider pattern
    /// </summary>
    public class BRIBERIXPaymentService
    {
        /// <summary>
        /// The factory builds a new provider instance on every call, so this service keeps no
        /// provider between operations.
        /// </summary>
        private readonly IDRTPaymentProviderFactory _providerFactory;

        public BRIBERIXPaymentService(IDRTPaymentProviderFactory providerFactory)
        {
            // A null factory is rejected here, so every later method can use it without checking.
            _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
        }

        /// <summary>
        /// Process payment using the default provider
        /// </summary>
        public async Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request)
        {
            // The default provider is resolved per call, so a change in the factory's default
            // takes effect on the next request without rebuilding this service.
            var provider = GetDefaultProvider();
            return await provider.ProcessPaymentAsync(request);
        }

        /// <summary>
        /// Process payment using a specific provider
        /// </summary>
        public async Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.ProcessPaymentAsync(request);
        }

        /// <summary>
        /// Create preauthorization using the default provider
        /// </summary>
        public async Task<PaymentResponse> CreatePreauthorizationAsync(PaymentRequest request)
        {
            var provider = GetDefaultProvider();
            return await provider.CreatePreauthorizationAsync(request);
        }

        /// <summary>
        /// Create preauthorization using a specific provider
        /// </summary>
        public async Task<PaymentResponse> CreatePreauthorizationAsync(PaymentRequest request, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.CreatePreauthorizationAsync(request);
        }

        /// <summary>
        /// Adjust preauthorization using the default provider
        /// </summary>
        public async Task<PaymentResponse> AdjustPreauthorizationAsync(PaymentRequest request, string orderId)
        {
            var provider = GetDefaultProvider();
            return await provider.AdjustPreauthorizationAsync(request, orderId);
        }

        /// <summary>
        /// Adjust preauthorization using a specific provider
        /// </summary>
        public async Task<PaymentResponse> AdjustPreauthorizationAsync(PaymentRequest request, string orderId, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.AdjustPreauthorizationAsync(request, orderId);
        }

        /// <summary>
        /// Complete preauthorization using the default provider
        /// </summary>
        public async Task<PaymentResponse> CompletePreauthorizationAsync(string orderId, decimal amount, string currency)
        {
            var provider = GetDefaultProvider();
            return await provider.CompletePreauthorizationAsync(orderId, amount, currency);
        }

        /// <summary>
        /// Complete preauthorization using a specific provider
        /// </summary>
        public async Task<PaymentResponse> CompletePreauthorizationAsync(string orderId, decimal amount, string currency, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.CompletePreauthorizationAsync(orderId, amount, currency);
        }

        /// <summary>
        /// Void transaction using the default provider
        /// </summary>
        public async Task<PaymentResponse> VoidTransactionAsync(string transactionId)
        {
            var provider = GetDefaultProvider();
            return await provider.VoidTransactionAsync(transactionId);
        }

        /// <summary>
        /// Void transaction using a specific provider
        /// </summary>
        public async Task<PaymentResponse> VoidTransactionAsync(string transactionId, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.VoidTransactionAsync(transactionId);
        }

        /// <summary>
        /// Refund transaction using the default provider
        /// </summary>
        public async Task<PaymentResponse> RefundTransactionAsync(string transactionId, decimal? amount = null)
        {
            // A null amount is passed through unchanged; whether null means a full refund is
            // decided by the provider.
            var provider = GetDefaultProvider();
            return await provider.RefundTransactionAsync(transactionId, amount);
        }

        /// <summary>
        /// Refund transaction using a specific provider
        /// </summary>
        public async Task<PaymentResponse> RefundTransactionAsync(string transactionId, decimal? amount, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.RefundTransactionAsync(transactionId, amount);
        }

        /// <summary>
        /// Get transaction using the default provider
        /// </summary>
        public async Task<PaymentTransaction?> GetTransactionAsync(string transactionId)
        {
            var provider = GetDefaultProvider();
            return await provider.GetTransactionAsync(transactionId);
        }

        /// <summary>
        /// Get transaction using a specific provider
        /// </summary>
        public async Task<PaymentTransaction?> GetTransactionAsync(string transactionId, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.GetTransactionAsync(transactionId);
        }

        /// <summary>
        /// Get transactions using the default provider
        /// </summary>
        public async Task<IEnumerable<PaymentTransaction>> GetTransactionsAsync(TransactionFilters? filters = null)
        {
            // A null filter is passed straight to the provider, which decides what an unfiltered
            // query returns.
            var provider = GetDefaultProvider();
            return await provider.GetTransactionsAsync(filters);
        }

        /// <summary>
        /// Get transactions using a specific provider
        /// </summary>
        public async Task<IEnumerable<PaymentTransaction>> GetTransactionsAsync(TransactionFilters? filters, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.GetTransactionsAsync(filters);
        }

        /// <summary>
        /// Get receipt using the default provider
        /// </summary>
        public async Task<string?> GetReceiptAsync(string transactionId)
        {
            var provider = GetDefaultProvider();
            return await provider.GetReceiptAsync(transactionId);
        }

        /// <summary>
        /// Get receipt using a specific provider
        /// </summary>
        public async Task<string?> GetReceiptAsync(string transactionId, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.GetReceiptAsync(transactionId);
        }

        /// <summary>
        /// Get terminals using the default provider
        /// </summary>
        public async Task<object?> GetTerminalsAsync()
        {
            var provider = GetDefaultProvider();
            return await provider.GetTerminalsAsync();
        }

        /// <summary>
        /// Get terminals using a specific provider
        /// </summary>
        public async Task<object?> GetTerminalsAsync(PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.GetTerminalsAsync();
        }

        /// <summary>
        /// Get smart terminals using the default provider
        /// </summary>
        public async Task<object?> GetSmartTerminalsAsync()
        {
            var provider = GetDefaultProvider();
            return await provider.GetSmartTerminalsAsync();
        }

        /// <summary>
        /// Get smart terminals using a specific provider
        /// </summary>
        public async Task<object?> GetSmartTerminalsAsync(PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.GetSmartTerminalsAsync();
        }

        /// <summary>
        /// Post webhook using the default provider
        /// </summary>
        public async Task<string?> PostWebHookAsync(string url, string eventName)
        {
            var provider = GetDefaultProvider();
            return await provider.PostWebHookAsync(url, eventName);
        }

        /// <summary>
        /// Post webhook using a specific provider
        /// </summary>
        public async Task<string?> PostWebHookAsync(string url, string eventName, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.PostWebHookAsync(url, eventName);
        }

        /// <summary>
        /// Get webhooks using the default provider
        /// </summary>
        public async Task<string?> GetWebHooksAsync()
        {
            var provider = GetDefaultProvider();
            return await provider.GetWebHooksAsync();
        }

        /// <summary>
        /// Get webhooks using a specific provider
        /// </summary>
        public async Task<string?> GetWebHooksAsync(PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.GetWebHooksAsync();
        }

        /// <summary>
        /// Delete webhook using the default provider
        /// </summary>
        public async Task<string?> DeleteWebHookAsync(string webhookId)
        {
            var provider = GetDefaultProvider();
            return await provider.DeleteWebHookAsync(webhookId);
        }

        /// <summary>
        /// Delete webhook using a specific provider
        /// </summary>
        public async Task<string?> DeleteWebHookAsync(string webhookId, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.DeleteWebHookAsync(webhookId);
        }

        /// <summary>
        /// Test connection using the default provider
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            // Any failure, including one thrown while creating the provider, is reported as false,
            // so this call never throws.
            try
            {
                var provider = GetDefaultProvider();
                return await provider.TestConnectionAsync();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Test connection using a specific provider
        /// </summary>
        public async Task<bool> TestConnectionAsync(PaymentProviderType providerType)
        {
            // Unlike the other operations, an unsupported type also gives false here instead of an
            // ArgumentException, because GetProvider is called inside the try.
            try
            {
                var provider = GetProvider(providerType);
                return await provider.TestConnectionAsync();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get the default provider instance
        /// </summary>
        private IDRTPaymentProvider GetDefaultProvider()
        {
            // The default comes from the factory, so it can differ from GetDefaultProviderType
            // below if the factory is replaced. The type goes straight to the factory without the
            // availability check that GetProvider applies.
            var defaultType = _providerFactory.GetDefaultProvider();
            return _providerFactory.CreateProvider(defaultType);
        }

        /// <summary>
        /// Get a specific provider instance
        /// </summary>
        public IDRTPaymentProvider GetProvider(PaymentProviderType providerType)
        {
            // This service keeps its own list of allowed types, so the factory's
            // GetAvailableProviders is not consulted. A type must be added both here and in the
            // factory before it can be selected.
            if (!GetAvailableProviders().Contains(providerType))
            {
                // Square and PayPal stop here with ArgumentException and never reach the factory.
                throw new ArgumentException($"Provider type {providerType} is not supported");
            }

            return _providerFactory.CreateProvider(providerType);
        }

        /// <summary>
        /// Get available provider types
        /// </summary>
        public IEnumerable<PaymentProviderType> GetAvailableProviders()
        {
            // A new array is returned on every call, so callers can change their copy without
            // affecting later checks.
            return new[]
            {
                PaymentProviderType.PayJunction,
                PaymentProviderType.Fiserv,
                PaymentProviderType.Stripe
            };
        }

        /// <summary>
        /// Get the default provider type
        /// </summary>
        public PaymentProviderType GetDefaultProviderType()
        {
            // This value is fixed and is not read from the factory; the default-provider overloads
            // route by the factory's answer, not this one.
            return PaymentProviderType.PayJunction;
        }
        /// <summary>
        /// Create subscription using the default provider
        /// </summary>
        public async Task<PaymentResponse> CreateSubscriptionAsync(string customerId, string priceId, Dictionary<string, string>? metadata = null)
        {
            var provider = GetDefaultProvider();
            return await provider.CreateSubscriptionAsync(customerId, priceId, metadata);
        }

        /// <summary>
        /// Create subscription using a specific provider
        /// </summary>
        public async Task<PaymentResponse> CreateSubscriptionAsync(string customerId, string priceId, Dictionary<string, string>? metadata, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.CreateSubscriptionAsync(customerId, priceId, metadata);
        }

        /// <summary>
        /// Cancel subscription using the default provider
        /// </summary>
        public async Task<PaymentResponse> CancelSubscriptionAsync(string subscriptionId)
        {
            var provider = GetDefaultProvider();
            return await provider.CancelSubscriptionAsync(subscriptionId);
        }

        /// <summary>
        /// Cancel subscription using a specific provider
        /// </summary>
        public async Task<PaymentResponse> CancelSubscriptionAsync(string subscriptionId, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.CancelSubscriptionAsync(subscriptionId);
        }

        /// <summary>
        /// Get subscription using the default provider
        /// </summary>
        public async Task<PaymentResponse> GetSubscriptionAsync(string subscriptionId)
        {
            var provider = GetDefaultProvider();
            return await provider.GetSubscriptionAsync(subscriptionId);
        }

        /// <summary>
        /// Get subscription using a specific provider
        /// </summary>
        public async Task<PaymentResponse> GetSubscriptionAsync(string subscriptionId, PaymentProviderType providerType)
        {
            var provider = GetProvider(providerType);
            return await provider.GetSubscriptionAsync(subscriptionId);
        }
    }
}
