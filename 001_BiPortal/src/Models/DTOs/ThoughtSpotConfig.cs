/*
 * Holds a ThoughtSpot server URL and trusted token, and turns them into the HTTP call settings
 * that request a user session token.
 */
using BiPortal.Models;
using System;
using System.Web;

namespace BiPortal.Models.DTOs
{
    public class ThoughtSpotConfig
    {
        public string ServerUrl { get; set; }
        public string TrustedToken { get; set; }

        /// <summary>
        /// Each read builds a new config: a form-encoded POST whose body carries the token and the
        /// literal {{upn}} text, sent to the server's session token path. TrimEnd drops any
        /// trailing slashes, so a server URL ending in / still yields a single slash before
        /// "callosum".
        /// </summary>
        internal HttpCallConfig GetHttpCallConfig
        {
            get
            {
                HttpCallConfig result = new HttpCallConfig();

                result.Name = "Get ThoughtSpot User Token";

                result.Body = "secret_key=" + TrustedToken + "&access_level=FULL&username={{upn}}";

                result.ContentType = "application/x-www-form-urlencoded";

                result.Headers = "[{\"Key\":\"Accept\",\"Value\":\"text/plain\"}, {\"Key\":\"X-Requested-By\",\"Value\":\"ThoughtSpot\"}]";

                result.Method = "POST";

                result.Url = ServerUrl.TrimEnd('/') + "/callosum/v1/session/auth/token";

                return result;
            }
        }
    }
}
