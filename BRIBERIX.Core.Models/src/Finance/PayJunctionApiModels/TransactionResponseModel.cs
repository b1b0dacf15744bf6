/*
 * Newtonsoft.Json contracts for PayJunction transaction data, unlike the System.Text.Json
 * attributes on the terminal models, so these classes must be read with a Newtonsoft serializer
 * for the JsonProperty names to bind. PJTransactionResponseModel is a page of TransactionResult
 * entries plus a Next link, and each result nests response, processor, AVS and CVV, settlement,
 * vault and billing objects, all nullable. The SmartTerminal classes at the end carry no
 * attributes and rely on the serializer matching names itself.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace BRIBERIX.Core.Models.Finance.PayJunctionApiModels
{
    public class TransactionAvs
    {
        [JsonProperty("status")]
        public string? Status { get; set; }
    }

    public class TransactionBilling
    {
        [JsonProperty("firstName")]
        public string? FirstName { get; set; }

        [JsonProperty("lastName")]
        public string? LastName { get; set; }

        [JsonProperty("companyName")]
        public string? CompanyName { get; set; }
    }

    public class TransactionCvv
    {
        [JsonProperty("status")]
        public string? Status { get; set; }
    }

    public class TransactionProcessor
    {
        /// <summary>
        /// Nullable, so a processor block without authorized keeps null rather than false.
        /// </summary>
        [JsonProperty("authorized")]
        public bool? Authorized { get; set; }

        [JsonProperty("approvalCode")]
        public string? ApprovalCode { get; set; }

        [JsonProperty("avs")]
        public TransactionAvs? Avs { get; set; }

        [JsonProperty("cvv")]
        public TransactionCvv? Cvv { get; set; }
    }

    public class TransactionResponse
    {
        [JsonProperty("approved")]
        public bool? Approved { get; set; }

        [JsonProperty("code")]
        public string? Code { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("processor")]
        public TransactionProcessor? Processor { get; set; }
    }

    public class TransactionResult
    {
        /// <summary>
        /// A nullable int, so a missing transactionId gives null instead of 0.
        /// </summary>
        [JsonProperty("transactionId")]
        public int? TransactionId { get; set; }

        [JsonProperty("uri")]
        public string? Uri { get; set; }

        [JsonProperty("terminalId")]
        public int? TerminalId { get; set; }

        [JsonProperty("action")]
        public string? Action { get; set; }

        /// <summary>
        /// Amounts stay strings exactly as sent, so a value such as "10.00" is not converted to a
        /// number here and callers must parse it.
        /// </summary>
        [JsonProperty("amountBase")]
        public string? AmountBase { get; set; }

        [JsonProperty("amountTotal")]
        public string? AmountTotal { get; set; }

        [JsonProperty("invoiceNumber")]
        public string? InvoiceNumber { get; set; }

        [JsonProperty("method")]
        public string? Method { get; set; }

        [JsonProperty("service")]
        public string? Service { get; set; }

        [JsonProperty("status")]
        public string? Status { get; set; }

        [JsonProperty("signatureStatus")]
        public string? SignatureStatus { get; set; }

        /// <summary>
        /// Newtonsoft turns ISO-style date strings into DateTime during reading; an absent value
        /// stays null.
        /// </summary>
        [JsonProperty("created")]
        public DateTime? Created { get; set; }

        [JsonProperty("lastModified")]
        public DateTime? LastModified { get; set; }

        [JsonProperty("response")]
        public TransactionResponse? Response { get; set; }

        [JsonProperty("settlement")]
        public TransactionSettlement? Settlement { get; set; }

        [JsonProperty("vault")]
        public TransactionVault? Vault { get; set; }

        [JsonProperty("billing")]
        public TransactionBilling? Billing { get; set; }
    }

    public class PJTransactionResponseModel
    {
        /// <summary>
        /// Paging link to the following batch of results, when the response supplies one.
        /// </summary>
        [JsonProperty("next")]
        public string? Next { get; set; }

        [JsonProperty("results")]
        public List<TransactionResult>? Results { get; set; }
    }

    public class TransactionSettlement
    {
        [JsonProperty("settled")]
        public bool? Settled { get; set; }

        [JsonProperty("settlementId")]
        public int? SettlementId { get; set; }
    }

    public class TransactionVault
    {
        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("accountType")]
        public string? AccountType { get; set; }

        /// <summary>
        /// Only the last four digits of the account are modeled.
        /// </summary>
        [JsonProperty("lastFour")]
        public string? LastFour { get; set; }
    }

    // SmartTerminal Transaction Models
    public class SmartTerminalTransactionData
    {
        /// <summary>
        /// Every identifier here is a string, including TransactionId, which TransactionResult
        /// holds as an int.
        /// </summary>
        public string? RequestId { get; set; }
        public string? Status { get; set; }
        public string? SmartTerminalId { get; set; }
        public string? TransactionId { get; set; }
    }

    public class SmartTerminalTransactionWebhook
    {
        public string? Id { get; set; }
        /// <summary>
        /// Kept as a string, unlike the DateTime fields of TransactionResult, so no date parsing
        /// happens on webhook payloads.
        /// </summary>
        public string? Created { get; set; }
        public string? Type { get; set; }
        /// <summary>
        /// Null when the webhook body has no data object.
        /// </summary>
        public SmartTerminalTransactionData? Data { get; set; }
    }
}
