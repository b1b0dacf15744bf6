/*
 * System.Text.Json contracts for a PayJunction terminal-list response: a results array of
 * PJTerminalResult entries, each optionally holding its Surcharge settings.
 */
using System.Text.Json.Serialization;

namespace BRIBERIX.Core.Models.Finance.PayJunctionApiModels
{
    public class Surcharge
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Nullable, unlike Enabled, so an absent percentage stays null instead of becoming 0.
        /// </summary>
        [JsonPropertyName("percentage")]
        public double? Percentage { get; set; }

        [JsonPropertyName("taxable")]
        public bool? Taxable { get; set; }

        /// <summary>
        /// Disclosure text arrives as a list of strings and is kept as sent.
        /// </summary>
        [JsonPropertyName("disclosure")]
        public List<string>? Disclosure { get; set; }
    }

    public class PJTerminalResult
    {
        /// <summary>
        /// Binds as an int, so a non-numeric terminalId in the payload makes System.Text.Json throw
        /// during deserialization.
        /// </summary>
        [JsonPropertyName("terminalId")]
        public int TerminalId { get; set; }

        [JsonPropertyName("accountId")]
        public string? AccountId { get; set; }

        [JsonPropertyName("companyLegal")]
        public string? CompanyLegal { get; set; }

        [JsonPropertyName("companyDba")]
        public string? CompanyDba { get; set; }

        [JsonPropertyName("merchantNumber")]
        public string? MerchantNumber { get; set; }

        [JsonPropertyName("nickName")]
        public string? NickName { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("surcharge")]
        public Surcharge? Surcharge { get; set; }
    }

    public class PJTerminalResponseModel
    {
        [JsonPropertyName("results")]
        public List<PJTerminalResult>? Results { get; set; }
    }
}
