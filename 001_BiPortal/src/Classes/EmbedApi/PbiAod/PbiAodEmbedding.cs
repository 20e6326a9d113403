/*
 * Turns a list of settings plus a JSON array of parameter values into a Power BI embed token.
 * GetEmbedTokenAsync reads the item URL and access token from the settings and takes an optional
 * embed URL from the parameters. AodGenerateTokenHelper then chooses the GenerateToken URL and
 * body. The method posts the request and returns only the token string. ErrorResponse turns a
 * thrown exception into an HTTP response by searching its message for a status code.
 */
namespace BiPortal.Classes.EmbedApi.PbiAod
{
    using Microsoft.Rest;
    using Microsoft.Identity.Client;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using System.Web;

    public class PbiAodEmbedding : IEmbedding
    {
        private Uri ItemUrl { get; set; }
        private Uri EmbedUrl { get; set; }

        /// <summary>
        /// Checks run in order and match anywhere in the text. For example, a message containing
        /// 404 gives NotFound, but one containing both 400 and 404 gives BadRequest. If no code is
        /// found, the result is 500 with the message as the body.
        /// </summary>
        public HttpResponseMessage ErrorResponse(Exception ex)
        {

            var responseMsg = new HttpResponseMessage()
            {
                Content = new StringContent(ex.Message)
            };

            if (ex.Message.Contains("400"))
            {
                responseMsg.StatusCode = System.Net.HttpStatusCode.BadRequest;
            }
            else if (ex.Message.Contains("401"))
            {
                responseMsg.StatusCode = System.Net.HttpStatusCode.Unauthorized;
            }
            else if (ex.Message.Contains("403"))
            {
                responseMsg.StatusCode = System.Net.HttpStatusCode.Forbidden;
            }
            else if (ex.Message.Contains("404"))
            {
                responseMsg.StatusCode = System.Net.HttpStatusCode.NotFound;
            }
            else
            {
                responseMsg.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            }

            return responseMsg;
        }

        /// <summary>
        /// JArray.Parse throws if the string is not a JSON array.
        /// </summary>
        public async Task<string> GetEmbedTokenAsync(List<EmbedSetting> settings, string paramValues)
        {
            var jParamValues = JArray.Parse(paramValues);
            return await GetEmbedTokenAsync(settings, jParamValues);
        }

        /// <summary>
        /// Requires the url and accesstoken settings. A missing one gives a null setting, and
        /// reading its Value throws.
        /// </summary>
        public async Task<string> GetEmbedTokenAsync(List<EmbedSetting> settings, JArray paramValues)
        { 
            var itemUrl = EmbedHelpers.GetSetting(EmbedHelpers.UrlSettingName, settings);
            ItemUrl = new Uri(itemUrl.Value);
            SetEmbedUrl(paramValues);

            var accessTokenSetting = EmbedHelpers.GetSetting(EmbedHelpers.AccessTokenSettingName, settings);

            var helper = new AodGenerateTokenHelper(ItemUrl, EmbedUrl);

            var tokenUrl = await helper.GetTokenUrl(accessTokenSetting.Value);
            var tokenBody = helper.GetTokenBody(settings, paramValues);

            var embedResponse = await EmbedHelpers.GetEmbedTokenAsync(tokenUrl, tokenBody, accessTokenSetting.Value);

            return embedResponse.Token;
        }

        /// <summary>
        /// Leaves EmbedUrl unchanged when the parameter is absent or empty, and it is null on a
        /// fresh instance. The helper then falls back to the item URL.
        /// </summary>
        private void SetEmbedUrl(JArray paramValues)
        {
            var url = EmbedHelpers.GetParamValueAsType<string>(paramValues, "EmbedUrl");
            if (!string.IsNullOrEmpty(url))
            {
                EmbedUrl = new Uri(url);
            }
        }
    }

    public class StandardEmbedBody
    {
        public string AccessLevel { get; set; } = "View";
    }

    

    public class RlsEmbedBody : StandardEmbedBody
    {
        public List<RlsIdentity> Identities { get; set; } = new List<RlsIdentity>();
    }

    public class RlsIdentity
    {
        public string Username { get; set; } = string.Empty;
        public List<string> Roles { get; set; } = new List<string>();
        public List<string> Datasets { get; set; } = new List<string>();
    }
}
