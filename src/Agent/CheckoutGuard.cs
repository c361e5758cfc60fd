using System;
using System.Text.RegularExpressions;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Validates the order number taken from a chat message that arrived as
    /// {"action": "open_checkout", "order_no": "..."} before it is turned into a URL, so a stale or
    /// tampered message must not turn into an arbitrary URL.
    /// </summary>
    public static class CheckoutGuard
    {
        /// <summary>
        /// The order number is appended directly after "order_no=", so the prefix must keep ending
        /// in that query key with no trailing separator.
        /// </summary>
        private const string CheckoutPrefix = "https://obnorex.example/stripe.html?order_no=";
        private const string CheckoutHost = "obnorex.example";

        // \A ... \z, not ^ ... $: in .NET a dollar anchor also matches before a trailing line
        // break, which would let "abc\n" through and feed a line break into the URL.
        private static readonly Regex OrderNoPattern = new Regex(@"\A[A-Z0-9]{10,40}\z");

        public static bool IsValidOrderNo(string orderNo)
        {
            // Null and empty are rejected before the regex runs; accepted values are 10 to 40
            // uppercase ASCII letters or digits.
            return !string.IsNullOrEmpty(orderNo) && OrderNoPattern.IsMatch(orderNo);
        }

        /// <summary>
        /// Builds the only URL the panel is allowed to open for a card message: the fixed checkout
        /// prefix, the pattern-validated order_no, percent-escaped, and re-parsed as an absolute URI.
        /// Stays false for a value that fails IsValidOrderNo or for a result that is not https on
        /// the checkout host, in which case url stays null and nothing may be started.
        /// </summary>
        public static bool TryBuildCheckoutUrl(string orderNo, out string url)
        {
            url = null;
            if (!IsValidOrderNo(orderNo))
            {
                return false;
            }
            // Escaping is a no-op for values that passed the pattern, but it keeps the URL well
            // formed if the pattern is ever widened.
            string candidate = CheckoutPrefix + Uri.EscapeDataString(orderNo);
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri parsed))
            {
                return false;
            }
            // Re-parsing and checking scheme and host means a changed prefix constant cannot
            // silently send the panel to another site.
            if (!string.Equals(parsed.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.Equals(parsed.Host, CheckoutHost, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // url is set only on the success path, so every false return leaves it null.
            url = candidate;
            return true;
        }
    }
}
