using System.Text.RegularExpressions;
using System.Globalization;

namespace BRIBERIX.Core.Agent.Jobs.MELTEREN
{
    /// <summary>
    /// Pure, deterministic parser that converts simple US amount formats into decimal.
    /// Behavior:
    /// - Accepts an optional leading dollar sign and surrounding whitespace.
    /// - Accepts one or more digits, optionally followed by a decimal point (.) and one or two digits.
    /// - Rejects group separators such as ',' and rejects any letters or extra characters.
    /// - Rejects decimals with more than 2 digits and any '+' signs.
    /// - Rejects empty strings, whitespace-only strings, or strings containing other symbols/letters.
    /// - No side effects, no logging, no mutation of inputs.
    /// </summary>
    public static class MelterenAmountParser
    {
        // This regex enforces a valid US amount format:
        // - Optional leading whitespace, optional single leading '$', optional whitespace again.
        // - Dollar portion: one or more digits; group separators such as ',' are not accepted.
        // - Optional cents: a single '.' followed by exactly one or two digits (e.g., ".0", ".00", ".99"). Reject
        //   '.' without digits and any cents with 3+ digits.
        // - Reject any other characters (including '+', letters, or leading '.' with no dollar part).
        // - Trailing whitespace is allowed.
        private static readonly Regex ValidAmountRegex = new Regex(
            @"^\s*\$?\s*(?<num>\d+(?:\.\d{1,2})?)\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Try to parse a US-format amount. On success returns true and sets 'amount'.
        /// On failure returns false and sets amount to default(decimal).
        /// </summary>
        public static bool TryParseUSAmount(string input, out decimal amount)
        {
            amount = default;
            // Rejects null, empty and whitespace-only input before the regex runs; amount stays
            // zero.
            if (string.IsNullOrWhiteSpace(input)) return false;

            // The pattern is anchored at both ends, so "$12.50" and " 7 " match while "1,000",
            // "+5", ".5", "5." and "1.234" do not.
            var m = ValidAmountRegex.Match(input);
            if (!m.Success) return false;

            // Extract the numeric string and parse with invariant culture.
            var num = m.Groups["num"].Value; // e.g. "1234.56" (no currency symbol)
            // The captured text holds only digits and at most one '.', so the invariant culture
            // reads "1234.56" as 1234.56 whatever the machine's locale; this can still fail if the
            // digits exceed decimal's range, leaving amount at zero.
            return decimal.TryParse(num,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out amount);
        }
    }
}
