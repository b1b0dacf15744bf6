/*
 * System.Text.Json contracts for a Fiserv terminal-list response: the root holds a list of
 * TerminalDetail entries, each of which may carry a DeviceCapabilities object. JsonPropertyName
 * attributes bind the camelCase payload names, so C# names such as HSN can differ from the JSON.
 */
using System.Text.Json.Serialization;

namespace BRIBERIX.Core.Models.Finance.FiservApiModels
{
    public class FiserveTerminalResponseModel
    {
        /// <summary>
        /// Null when the payload has no terminalDetails key.
        /// </summary>
        [JsonPropertyName("terminalDetails")]
        public List<TerminalDetail>? TerminalDetails { get; set; }
    }

    public class TerminalDetail
    {
        [JsonPropertyName("hsn")]
        public string? HSN { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("merchantId")]
        public string? MerchantId { get; set; }

        /// <summary>
        /// A non-nullable bool, so a response that omits connect reads as false rather than null.
        /// </summary>
        [JsonPropertyName("connect")]
        public bool Connect { get; set; }

        [JsonPropertyName("deviceType")]
        public string? DeviceType { get; set; }

        [JsonPropertyName("environment")]
        public string? Environment { get; set; }

        [JsonPropertyName("deviceCapabilities")]
        public DeviceCapabilities? DeviceCapabilities { get; set; }
    }

    public class DeviceCapabilities
    {
        /// <summary>
        /// Plain ints, so a missing dimension reads as 0 and cannot be told apart from a reported
        /// zero.
        /// </summary>
        [JsonPropertyName("screenDimensionX")]
        public int ScreenDimensionX { get; set; }

        [JsonPropertyName("screenDimensionY")]
        public int ScreenDimensionY { get; set; }

        [JsonPropertyName("pinPad")]
        public bool PinPad { get; set; }

        [JsonPropertyName("msr")]
        public bool Msr { get; set; }

        [JsonPropertyName("emv")]
        public bool Emv { get; set; }

        [JsonPropertyName("signature")]
        public bool Signature { get; set; }

        [JsonPropertyName("printer")]
        public bool Printer { get; set; }
    }
}
