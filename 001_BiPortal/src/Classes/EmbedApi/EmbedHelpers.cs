/*
 * Shared helpers for embedding: they pull ids out of URLs, read values from a JSON array of
 * parameters, find named settings and send bearer-token JSON requests. The HTTP helpers go through
 * one static HttpClient and send the token as a Bearer Authorization header. They deserialize the
 * response body with Newtonsoft.Json. A non-success status throws HttpRequestException from
 * EnsureSuccessStatusCode before any body is read.
 */
namespace BiPortal.Classes.EmbedApi
{
    #region Using Directives

    using Microsoft.Rest;
    using Microsoft.Identity.Client;           

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using System.Text.RegularExpressions;

    #endregion

    internal class EmbedHelpers
    {
        /// <summary>
        /// One client for every request from this class. Headers go on each HttpRequestMessage, not
        /// on DefaultRequestHeaders, so they don't accumulate on the shared client.
        /// </summary>
        private static HttpClient _httpClient = new HttpClient();

        internal static string UpnSettingName { get; set; } = "upn";
        internal static string AccessTokenSettingName { get; set; } = "accesstoken";
        internal static string UrlSettingName { get; set; } = "url";

        /// <summary>
        /// Returns the first capture group of the first case-insensitive match, or an empty string
        /// when nothing matches. The pattern must therefore contain a group.
        /// </summary>
        internal static string GetIdFromRegexPattern(string input, string pattern)
        {
            var value = string.Empty;

            var match = Regex.Match(input, pattern, RegexOptions.IgnoreCase);

            if (match.Success)
            {
                value = match.Groups[1].Value;
            }

            return value;
        }

        /// <summary>
        /// Parses a query string such as ?reportId=x&amp;groupId=y and returns the named value. An
        /// absent name gives an empty string, so callers test for empty, not null.
        /// </summary>
        internal static string GetQueryStringValue(string query, string paramName)
        {
            var nvc = HttpUtility.ParseQueryString(query);
            var value = nvc.Get(paramName);

            return value ?? string.Empty;
        }

        /// <summary>
        /// paramValues is an array of objects with id and value fields, and the JSONPath filter
        /// selects the element whose id matches. Returns default(T) when none matches, for example
        /// false for bool or null for string. Two elements with the same id make SelectToken throw.
        /// </summary>
        public static T GetParamValueAsType<T>(JToken paramValues, string id)
        {
            var paramValue = paramValues.SelectToken($"$[?(@.id == '{id}')]");
            if (paramValue != null)
                return paramValue["value"].Value<T>();

            return default;

        }

        /// <summary>
        /// Same lookup, but it turns the value back into JSON text and deserializes it, so array
        /// values such as List&lt;string&gt; can be read.
        /// </summary>
        public static T GetParamValueAsTypes<T>(JToken paramValues, string id)
        {
            var paramValue = paramValues.SelectToken($"$[?(@.id == '{id}')]");
            if (paramValue == null) return default;
            else
            {
                return JsonConvert.DeserializeObject<T>(paramValue["value"].ToString());
            }
        }

        /// <summary>
        /// Returns the first setting whose Name matches exactly, or null. Callers that read .Value
        /// need the setting to exist.
        /// </summary>
        internal static EmbedSetting GetSetting(string settingName, List<EmbedSetting> settings)
        {
            return settings.FirstOrDefault(x => x.Name == settingName);
        }

        /// <summary>
        /// POSTs the JSON body and maps the reply onto EmbedResult, of which callers here use only
        /// Token.
        /// </summary>
        internal static async Task<EmbedResult> GetEmbedTokenAsync(string url, string body, string token)
        {
            
            Uri requestUri = new Uri(url);

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("Authorization", "Bearer " + token);
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    var jsonResponse = await response.Content.ReadAsStringAsync();

                    var viewModel = JsonConvert.DeserializeObject<EmbedResult>(jsonResponse);

                    return viewModel;
                }
            }
        }

        internal static async Task<T> GetAsync<T>(string url, string token)
        {

            Uri requestUri = new Uri(url);

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri))
            {
                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("Authorization", "Bearer " + token);

                using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    var jsonResponse = await response.Content.ReadAsStringAsync();

                    var viewModel = JsonConvert.DeserializeObject<T>(jsonResponse);

                    return viewModel;
                }
            }
        }
    }

    public class EmbedResult
    {
        public string Expiration { get; set; }
        public string Token { get; set; }
        public string tokenId { get; set; }
    }

    public class EmbedSetting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
