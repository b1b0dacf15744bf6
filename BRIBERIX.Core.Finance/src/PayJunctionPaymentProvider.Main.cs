using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.Configuration;

namespace BRIBERIX.Core.Finance
{
    /// <summary>
    /// Implementation of IDRTPaymentProvider using PayJunction's REST API: the account settings,
    /// the shared client and the card payment calls.
    /// </summary>
    public partial class PayJunctionPaymentProvider : IDRTPaymentProvider
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _config;
        private readonly string APIURL;

        /// <summary>
        /// config, when given, holds the account:* and application:* keys Execute reads (the
        /// "PayJunction" section); when null they are taken from configuration, with JSON as the
        /// default media type and HTML for receipts.
        /// </summary>
        public PayJunctionPaymentProvider(PaymentProviderConfiguration configuration, IConfiguration? config)
        {
            APIURL = configuration.ApiUrl.TrimEnd('/');
            _config = config ?? new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["account:user"] = configuration.Username,
                ["account:pass"] = configuration.Password,
                ["application:applicationKeyValue"] = configuration.ApplicationKey,
                ["application:defaultMediaType"] = "application/json",
                ["application:mediaTypeHtml"] = "text/html"
            }).Build();
            _httpClient = new HttpClient(new HttpClientHandler { Credentials = new NetworkCredential(_config["account:user"], _config["account:pass"]) });
            _httpClient.DefaultRequestHeaders.Add("X-PJ-Application-Key", _config["application:applicationKeyValue"]);
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(_config["application:defaultMediaType"] ?? "application/json"));
        }

        /// <inheritdoc />
        public string ProviderName => "PayJunction";

        /// <inheritdoc />
        public IEnumerable<PaymentMethodType> SupportedPaymentMethods => new[] { PaymentMethodType.CreditCard, PaymentMethodType.DebitCard, PaymentMethodType.SmartTerminal };

        /// <summary>
        /// A sale: the card is authorized and the hold captured at once.
        /// </summary>
        public async Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request)
        {
            var authorization = await ProcessCardAuthorizationAsync(request);
            if (!authorization.IsSuccess) return authorization;
            var capture = await UpdateTransactionStatusAsync(authorization.TransactionId!, "CAPTURE");
            capture.ProviderTransactionId = authorization.TransactionId;
            capture.Amount = request.Amount;
            capture.Currency = request.Currency;
            capture.PaymentMethod = request.PaymentMethod;
            return capture;
        }

        /// <summary>
        /// Holds request.Amount on the card (capture=N) until completed or voided.
        /// </summary>
        public Task<PaymentResponse> CreatePreauthorizationAsync(PaymentRequest request) => ProcessCardAuthorizationAsync(request);

        /// <summary>
        /// Changes the held amount (and invoice number) of the hold orderId.
        /// </summary>
        public Task<PaymentResponse> AdjustPreauthorizationAsync(PaymentRequest request, string orderId) => AdjustTransactionAsync(orderId, request.Amount, request.InvoiceNumber);

        /// <summary>
        /// Sets the hold orderId to the final amount and captures it.
        /// </summary>
        public async Task<PaymentResponse> CompletePreauthorizationAsync(string orderId, decimal amount, string currency)
        {
            var adjusted = await AdjustTransactionAsync(orderId, amount);
            if (!adjusted.IsSuccess) return adjusted;
            var capture = await UpdateTransactionStatusAsync(orderId, "CAPTURE");
            capture.Amount = amount;
            capture.Currency = currency;
            return capture;
        }
    }
}
