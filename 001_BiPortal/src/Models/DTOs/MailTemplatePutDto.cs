/*
 * Carries an edited mail template's subject and body and checks both with XssHelper.
 */
using BiPortal.Classes.Utils;

namespace BiPortal.Models.DTOs
{
    public class MailTemplatePutDto
    {
        public int Id { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Returns Subject's result if it is unsafe, otherwise Body's result.
        /// </summary>
        internal XssResult IsXssSafe()
        {
            var xssResult = XssHelper.IsXssSafe(Subject);
            if (!xssResult.IsSafe)
                return xssResult;
            xssResult = XssHelper.IsXssSafe(Body);
            return xssResult;
        }
    }
}
