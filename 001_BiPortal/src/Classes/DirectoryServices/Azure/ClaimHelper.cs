/*
 * Gets the group ids of a signed-in user. They come either from the token's claims or, when the
 * token only points to them, from a Microsoft Graph getMemberObjects call made with an app-only
 * token.
 */
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace BiPortal.Classes.DirectoryServices.Azure
{
    public class ClaimHelper
    {
        /// <summary>
        /// Shared by all calls. Each request sets its own bearer header, so no token is kept on the
        /// client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Group ids come from the token's groups claims. When the user is in too many groups for
        /// the token, _claim_names names "groups" instead, and the ids are read from Microsoft
        /// Graph with the application's own credentials.
        /// </summary>
        public static async Task<List<string>> GetGroups(ClaimsIdentity claimsId)
        {
            Claim claimNames = claimsId.FindFirst(ClaimValues.ClaimNamesType);
            // Example: when _claim_names is {"groups":"src1"}, the groups were left out of the
            // token and the Graph path below runs. Without that claim or that key, the groups
            // claims are returned as they are.
            if (claimNames == null || JObject.Parse(claimNames.Value)["groups"] == null)
                return claimsId.FindAll(ClaimValues.GroupClaimType).Select(c => c.Value).ToList();

            string userObjectId = claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value;
            AuthenticationContext authContext = new AuthenticationContext(AzureSettings.Authority);
            // Uses the application's client id and key, not the user's token, so the call works
            // without a delegated Graph token.
            var authResult = await authContext.AcquireTokenAsync(AzureSettings.GraphUrl, new ClientCredential(AzureSettings.ClientId, AzureSettings.AppKey));

            var request = new HttpRequestMessage(HttpMethod.Post, AzureSettings.GraphServiceRoot + "/users/" + userObjectId + "/getMemberObjects");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);
            // With securityEnabledOnly set to false, Graph returns all the groups the user belongs
            // to, not only the security-enabled ones.
            request.Content = new StringContent("{\"securityEnabledOnly\":false}", Encoding.UTF8, "application/json");

            using (HttpResponseMessage response = await _httpClient.SendAsync(request))
            {
                string message = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new HttpException((int)response.StatusCode, message);

                // Each entry of the "value" array is one object id, taken as a string.
                return JObject.Parse(message)["value"].Select(v => v.ToString()).ToList();
            }
        }
    }
}
