/*
 * Checks HTML for content that HtmlSanitizer would strip. It runs the sanitizer, ignores the
 * cleaned output, and uses the removal events to mark the result. When several items are removed,
 * Error holds the message from the last event raised.
 */
using Ganss.Xss;

namespace BiPortal.Classes.Utils
{
    class XssResult
    {
        /// <summary>
        /// Starts true, so input from which nothing is removed, empty text included, reports IsSafe
        /// as true.
        /// </summary>
        internal bool IsSafe { get; set; } = true;
        internal string Error { get; set; } = string.Empty;
    }

    class XssHelper
    {

        internal static XssResult IsXssSafe(string value)
        {
            XssResult result = new XssResult();

            // A new sanitizer with its default allowed lists is made for each call, and its
            // handlers write to this call's result.
            var sanitizer = new HtmlSanitizer();
            sanitizer.RemovingTag += (sender, e) =>
            {
                result.IsSafe = false;
                result.Error = $"Found invalid tag: {e.Tag.LocalName}, reason: {e.Reason}";
            };
            sanitizer.RemovingAtRule += (sender, e) =>
            {
                result.IsSafe = false;
                result.Error = "Found invalid at-rule";
            };
            sanitizer.RemovingAttribute += (sender, e) =>
            {
                result.IsSafe = false;
                result.Error = $"Found invalid attribute: {e.Attribute.LocalName}, reason: {e.Reason}";
            };
            sanitizer.RemovingCssClass += (sender, e) =>
            {
                result.IsSafe = false;
                result.Error = $"Found invalid Css Class: {e.CssClass}, reason: {e.Reason}";
            };
            sanitizer.RemovingStyle += (sender, e) =>
            {
                result.IsSafe = false;
                result.Error = $"Found invalid Style: {e.Style.Name}, reason: {e.Reason}";
            };

            // The sanitized string is discarded; only the events raised during this call matter.
            sanitizer.Sanitize(value);

            return result;
        }
    }
}
