/*
 * Reads the signed-in user's identity from claims and queries Microsoft Graph for users, groups
 * and directory objects, turning the Graph JSON into UserOrGroup lists. Every Graph call goes
 * through one of two proxies that share one static HttpClient. Proxy forwards the bearer token the
 * caller sent in its GraphApiToken request header, while BackgroundProxy gets an app-only token
 * from the client id and key, so only BackgroundProxy works without a current HTTP request. List
 * results pass through GetArrayFromResponse, which drops anything that is neither a user nor a
 * group. GetAllPagesFromResponse keeps following @odata.nextLink with the same proxy that fetched
 * the first page.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Enums;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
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
    public class AzureActions : IDirectoryActions
    {
        /// <summary>
        /// Both proxies send this value unchanged as the x-ms-client-request-id header, so every
        /// Graph request from this class carries the same value.
        /// </summary>
        private readonly string xMsClientRequestId = "76b52899-35b2-4af0-ac3b-f0662e546deb";
        /// <summary>
        /// Static, so every instance and call share one client and its connections; per-request
        /// headers go on each HttpRequestMessage, never on the client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient ();

        /// <summary>
        /// Return the current signed in user
        /// </summary>
        /// <returns></returns>
        public async Task<CurrentUser> GetSignedInUser ()
        {
            // Needs the object-id claim on the current identity; without it FindFirst returns null
            // and the Value access throws. The user id, the claim type names and the object guids
            // (groups plus the user) go to ClaimsCacheManagement, and its result is returned
            // unchanged.
            ClaimsIdentity claimsId = ClaimsPrincipal.Current.Identity as ClaimsIdentity;
            string userId = claimsId.FindFirst (ClaimValues.ObjectIdClaimType).Value;
            List<Guid> guids = await GetSignedInObjectGuids ();
            CurrentUser curUser = ClaimsCacheManagement.GetSignedInUser (userId, ClaimValues.NameClaimType, ClaimValues.EmailClaimType, ClaimValues.SecondaryEmailClaimType, ClaimValues.UpnClaimType, guids);

            return curUser;
        }

        /// <summary>
        /// Get OBjectID and group ids for current user
        /// </summary>
        /// <returns></returns>
        public Task<List<string>> GetSignedInObjectIds ()
        {
            // Group ids come from the claims cache, keyed by the object id, and the user's own id
            // is appended last, so a user in two groups gives [group1, group2, user]. Nothing is
            // awaited; the list is wrapped in a completed task.
            string objectId = ClaimsPrincipal.Current.FindFirst (ClaimValues.ObjectIdClaimType).Value;
            List<string> ids = ClaimsCacheManagement.GetSignedInUserGroups (objectId).ToList ();
            ids.Add (objectId);

            return Task.FromResult (ids);
        }

        /// <summary>
        /// Get Object Guids for user and group memberships
        /// </summary>
        /// <returns></returns>
        public async Task<List<Guid>> GetSignedInObjectGuids ()
        {
            List<string> ids = await GetSignedInObjectIds ();

            // Guid.Parse throws FormatException if any cached id is not a GUID, so the whole call
            // fails.
            return ids.Select (x => Guid.Parse (x)).ToList ();
        }

        /// <summary>
        /// Fast access to just the signed in user ID
        /// </summary>
        /// <returns></returns>
        public Guid GetCurrentUserId ()
        {
            // Throws if the current principal has no object-id claim or if its value is not a
            // GUID.
            return Guid.Parse (ClaimsPrincipal.Current.FindFirst (ClaimValues.ObjectIdClaimType).Value);
        }

        /// <summary>
        /// Fast access to just the signed in user ID from a given principal
        /// </summary>
        /// <returns></returns>
        public Guid GetSignalRCurrentUserId (ClaimsPrincipal user)
        {
            // Same parse as GetCurrentUserId, but reads the principal passed in instead of
            // ClaimsPrincipal.Current.
            return Guid.Parse (user.FindFirst (ClaimValues.ObjectIdClaimType).Value);
        }

        /// <summary>
        /// Fast access to just the signed in user UPN
        /// </summary>
        /// <returns></returns>
        public string GetCurrentUserUpn ()
        {
            ClaimsIdentity claimsId = ClaimsPrincipal.Current.Identity as ClaimsIdentity;
            // Searches only the primary identity, not every identity on the principal.
            return claimsId.FindFirst (ClaimValues.UpnClaimType).Value;
        }

        /// <summary>
        /// Get User from Azure by Guid or UPN
        /// </summary>
        /// <param name="idOrUpn"></param>
        /// <returns></returns>
        public async Task<UserOrGroup> GetUser (string idOrUpn)
        {
            // The id or UPN is percent-escaped so that it stays a single path segment. The result
            // is always typed User. A missing mail or userPrincipalName becomes an empty string,
            // while id and displayName must be present.
            var response = await Proxy (HttpMethod.Get, AzureSettings.GraphServiceRoot + "/users/" + Uri.EscapeDataString (idOrUpn));
            var jResponse = JObject.Parse (response);
            var user = new UserOrGroup ()
            {
                ObjectId = Guid.Parse (jResponse["id"].ToString ()),
                DisplayName = jResponse["displayName"].ToString (),
                Mail = jResponse["mail"]?.ToString () ?? string.Empty,
                Upn = jResponse["userPrincipalName"]?.ToString () ?? string.Empty,
                ObjectType = ObjectType.User.ToString ()
            };
            return user;
        }

        /// <summary>
        /// Get the members of a group from Azure
        /// </summary>
        /// <param name="Guid"></param>
        public async Task<List<UserOrGroup> > GetMembersByGroup (string Guid)
        {
            // The first page and every later page are fetched with the caller's forwarded token.
            var response = await Proxy (HttpMethod.Get, AzureSettings.GraphServiceRoot + "/groups/" + Guid + "/members");
            var users = await GetAllPagesFromResponse (response, u => Proxy (HttpMethod.Get, u));
            return users;
        }

        /// <summary>
        /// Get the members of a group from Azure using the application's own credentials
        /// </summary>
        /// <param name="Guid"></param>
        public async Task<List<UserOrGroup>> GetMembersByGroupBackgroundTask (string Guid)
        {
            // Same as GetMembersByGroup, but every page is fetched with an app-only token, so no
            // current HTTP request is needed.
            var response = await BackgroundProxy (HttpMethod.Get, AzureSettings.GraphServiceRoot + "/groups/" + Guid + "/members");
            var users = await GetAllPagesFromResponse (response, u => BackgroundProxy (HttpMethod.Get, u));
            return users;
        }

        /// <summary>
        /// Get Groups from Azure based on a Fragment
        /// Fragment only searches DisplayName
        /// </summary>
        /// <param name="fragment"></param>
        public async Task<List<UserOrGroup>> GetGroupsByNameFragment (string fragment)
        {
            var cleanFragment = GetCleanFragment (fragment);

            // Matches groups whose display name starts with the fragment, and collects all result
            // pages.
            var response = await Proxy (HttpMethod.Get, AzureSettings.GraphServiceRoot + "/groups?$filter=startswith(displayName, '" + cleanFragment + "')");
            var groups = await GetAllPagesFromResponse (response, u => Proxy (HttpMethod.Get, u));
            return groups;
        }

        /// <summary>
        /// Get enabled Users from Azure based on a Fragment
        /// Fragment only searches DisplayName, LastName, Email
        /// </summary>
        /// <param name="fragment"></param>
        public async Task<List<UserOrGroup>> GetUsersByNameFragment (string fragment)
        {
            var cleanFragment = GetCleanFragment (fragment);

            // Only enabled accounts match. A user is returned when the fragment is a prefix of
            // displayName, surname or mail.
            var response = await Proxy (HttpMethod.Get, AzureSettings.GraphServiceRoot + "/users?$filter=accountEnabled eq true and (startswith(displayName, '" + cleanFragment + "') or startswith(surname, '" + cleanFragment + "') or startswith(mail, '" + cleanFragment + "'))");
            var users = await GetAllPagesFromResponse (response, u => Proxy (HttpMethod.Get, u));
            return users;
        }

        /// <summary>
        /// Get enabled Users and Groups from Azure based on a Fragment, each found as the two
        /// searches above find them
        /// </summary>
        /// <param name="fragment"></param>
        public async Task<List<UserOrGroup>> GetPrincipalsByNameFragment (string fragment)
        {
            // The two searches run one after the other, so users come first and groups follow.
            var principals = await GetUsersByNameFragment (fragment);
            principals.AddRange (await GetGroupsByNameFragment (fragment));
            return principals;
        }

        public async Task<List<UserOrGroup>> GetObjectsByObjectIds (List<string> Guids)
        {
            // Request body for getByIds: the ids to look up, restricted to user and group objects.
            var request = new JObject
            {
                { "ids" , JArray.FromObject (Guids)},
                { "types" , JArray.FromObject (new List<string> (new string[] { "user", "group" }))}
            };

            // Only this one response is read; no @odata.nextLink is followed.
            var response = await Proxy (HttpMethod.Post, AzureSettings.GraphServiceRoot + "/directoryObjects/getByIds", request.ToString ());
            var userOrGroup = GetArrayFromResponse (response);
            return userOrGroup;
        }

        public async Task<List<UserOrGroup>> GetObjectsByObjectIdsBackgroundTask (List<string> Guids)
        {
            var request = new JObject
            {
                { "ids" , JArray.FromObject (Guids)},
                { "types" , JArray.FromObject (new List<string> (new string[] { "user", "group" }))}
            };

            // Same request as GetObjectsByObjectIds, sent with an app-only token.
            var response = await BackgroundProxy (HttpMethod.Post, AzureSettings.GraphServiceRoot + "/directoryObjects/getByIds", request.ToString ());
            var userOrGroup = GetArrayFromResponse (response);
            return userOrGroup;
        }

        /// <summary>
        /// Looks each entry up in Graph with the application's own credentials and fills it in
        /// where it stands; a failed lookup is marked on the entry instead of thrown.
        /// </summary>
        public void GetMemberships (ref List<MembershipDebug> memberships)
        {
            // Entries are updated in place, one at a time. A failure is recorded on its entry and
            // the loop moves on to the next one.
            foreach (var m in memberships)
            {
                try
                {
                    // Run away from the request's context, so waiting here cannot block the Graph
                    // call's continuation.
                    var response = Task.Run (() => BackgroundProxy (HttpMethod.Get, AzureSettings.GraphServiceRoot + "/directoryObjects/" + m.ObjectId)).GetAwaiter ().GetResult ();
                    var jResponse = JObject.Parse (response);
                    m.DisplayName = jResponse["displayName"]?.ToString () ?? string.Empty;
                    m.EmailAddress = jResponse["mail"]?.ToString () ?? string.Empty;
                    // A type other than user or group gives null here, yet the entry is still
                    // marked Resolved. If both @odata.type and @odata.context are empty,
                    // GetObjectType throws and the catch marks the entry as an error.
                    m.ObjectType = GetObjectType (jResponse["@odata.type"], jResponse["@odata.context"]);
                    m.UserPrincipalName = jResponse["userPrincipalName"]?.ToString () ?? string.Empty;
                    m.Resolved = true;
                }
                catch (Exception ex)
                {
                    m.Resolved = false;
                    m.Error = true;
                    m.ErrorMessage = ex.Message;
                }
            }
        }

        private string GetObjectType (JToken oDataType, JToken oDataContext)
        {
            var ot = oDataType;
            if (ot == null || ot.ToString ().Length == 0)
            {
                ot = oDataContext;
            }

            if (ot == null || ot.ToString ().Length == 0)
            {
                throw new Exception ("Could not determine object type as oDataType and oDataContext are null or empty");
            }

            switch (ot.ToString ())
            {
                case "https://graph.microsoft.com/v1.0/$metadata#users":
                case "#microsoft.graph.user":
                    return ObjectType.User.ToString ();
                case "https://graph.microsoft.com/v1.0/$metadata#groups":
                case "#microsoft.graph.group":
                    return ObjectType.Group.ToString ();
                default:
                    // Any other type, such as a device or service principal among group members,
                    // gives null and is left out of the list.
                    return null;
            }
        }

        private List<UserOrGroup> GetArrayFromResponse (string response)
        {
            // A response without a value array gives an empty list. Each item needs id and
            // displayName. Items whose type maps to null are filtered out after they are built, so
            // a page with two users and a device yields two entries.
            var res = JObject.Parse (response);
            var objects = new List<UserOrGroup> ();

            var oDataContext = res["@odata.context"];
            if (res["value"] != null)
            {
                var uArray = res["value"] as JArray;
                objects = uArray.Select (v => new UserOrGroup ()
                {
                    ObjectId = Guid.Parse (v["id"].ToString ()),
                    DisplayName = v["displayName"].ToString (),
                    Mail = v["mail"]?.ToString () ?? string.Empty,
                    ObjectType = GetObjectType (v["@odata.type"], oDataContext),
                    Upn = v["userPrincipalName"]?.ToString () ?? string.Empty
                }).Where (o => o.ObjectType != null).ToList ();
            }
            return objects;
        }

        private async Task<List<UserOrGroup>> GetAllPagesFromResponse (string response, Func<string, Task<string>> getNextPage)
        {
            var objects = GetArrayFromResponse (response);
            // The next link is a full URL and is passed unchanged to getNextPage, the same proxy
            // that fetched the first page. Paging stops at the first page with no nextLink, so
            // three pages cost two further calls.
            var nextLink = JObject.Parse (response)["@odata.nextLink"]?.ToString ();
            while (!string.IsNullOrEmpty (nextLink))
            {
                response = await getNextPage (nextLink);
                objects.AddRange (GetArrayFromResponse (response));
                nextLink = JObject.Parse (response)["@odata.nextLink"]?.ToString ();
            }
            return objects;
        }

        private async Task<string> Proxy (HttpMethod method, string url)
        {
            return await Proxy (method, url, string.Empty);
        }

        private async Task<string> Proxy (HttpMethod method, string url, string body)
        {
            // Requires HttpContext.Current, because the Graph token is whatever the client sent in
            // its GraphApiToken header. A missing header raises UnauthorizedAccessException before
            // any request is built.
            var resourceToken = HttpContext.Current.Request.Headers["GraphApiToken"];
            if (resourceToken == null)
                throw new UnauthorizedAccessException ("Request missing access token");

            var outRequest = new HttpRequestMessage (method, url);
            outRequest.Headers.Authorization = new AuthenticationHeaderValue ("Bearer", resourceToken);
            outRequest.Headers.Add ("x-ms-client-request-id", xMsClientRequestId);

            // Only set content for requests that update entities
            if (method != HttpMethod.Get && body != string.Empty)
            {
                outRequest.Content = new StringContent (body, Encoding.UTF8, "application/json");
            }

            HttpResponseMessage azureResponse;
            try
            {
                Log.Logger.Debug (string.Format ("[GRAPH] {0} {1} {2}", method, url, body));
                azureResponse = await _httpClient.SendAsync (outRequest);
            }
            catch (Exception e)
            {
                // Only transport failures land here. They are rewrapped with the method and URL,
                // and the original exception is kept as the inner exception.
                throw new Exception (string.Format ("Microsoft Graph API call failed ({0} {1})", method, url), e);
            }

            // The body is read before the status check so that a failed call can carry Graph's
            // error text. Any non-success status throws HttpException with that status code and
            // text.
            string message = await azureResponse.Content.ReadAsStringAsync ();

            if (azureResponse.IsSuccessStatusCode)
                return message;

            throw new HttpException ((int) azureResponse.StatusCode, message);
        }

        private async Task<string> BackgroundProxy (HttpMethod method, string url)
        {
            return await BackgroundProxy (method, url, string.Empty);
        }

        private async Task<string> BackgroundProxy (HttpMethod method, string url, string body)
        {
            // An app-only token for GraphUrl is requested on every call with the client id and
            // key, so this proxy never reads the incoming request.
            AuthenticationContext authContext = new AuthenticationContext (AzureSettings.Authority);
            ClientCredential clientCred = new ClientCredential (AzureSettings.ClientId, AzureSettings.AppKey);

            var authResult = await authContext.AcquireTokenAsync (AzureSettings.GraphUrl, clientCred);

            var outRequest = new HttpRequestMessage (method, url);
            outRequest.Headers.Authorization = new AuthenticationHeaderValue ("Bearer", authResult.AccessToken);
            outRequest.Headers.Add ("x-ms-client-request-id", xMsClientRequestId);

            // Only set content for requests that update entities
            if (method != HttpMethod.Get && body != string.Empty)
            {
                outRequest.Content = new StringContent (body, Encoding.UTF8, "application/json");
            }

            HttpResponseMessage azureResponse;
            try
            {
                Log.Logger.Debug (string.Format("[GRAPH] {0} {1} {2}", method, url, body));
                azureResponse = await _httpClient.SendAsync (outRequest);
            }
            catch (Exception e)
            {
                throw new Exception (String.Format ("Azure Active Directory API call failed ({0} {1})", method, url), e);
            }

            string message = await azureResponse.Content.ReadAsStringAsync ();

            if (azureResponse.IsSuccessStatusCode)
                return message;

            throw new HttpException ((int) azureResponse.StatusCode, message);
        }

        private string GetCleanFragment (string fragment)
        {
            // Single quotes are doubled so the fragment stays inside the OData string literal, and
            // the result is then percent-escaped for the query string; for example, O'Brien
            // becomes O''Brien before escaping.
            return Uri.EscapeDataString (fragment.Replace ("'", "''"));
        }
    }
}
