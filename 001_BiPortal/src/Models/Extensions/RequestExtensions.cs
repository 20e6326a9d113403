/*
 * Adds query-string helpers to HttpRequestMessage. TryGetQueryValue finds a key
 * case-insensitively, and GetQueryValue throws when the key is missing. InferSourceSystemId reads
 * a sourceSystem value on non-standard nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using BiPortal.Classes.Utils;

namespace BiPortal.Models.Extensions
{
    public static class RequestExtensions
    {
        /// <summary>
        /// When a key repeats, the first pair wins. A missing key sets queryVal to null and returns
        /// false.
        /// </summary>
        public static Boolean TryGetQueryValue(this HttpRequestMessage request, String queryKey, out String queryVal)
        {
            var queryExists = request.GetQueryNameValuePairs()
                    .Any(val => val.Key.Equals(queryKey, StringComparison.InvariantCultureIgnoreCase));

            if (queryExists)
            {
                queryVal = request.GetQueryNameValuePairs()
                    .FirstOrDefault(val => val.Key.Equals(queryKey, StringComparison.InvariantCultureIgnoreCase)).Value;
            }
            else
            {
                queryVal = default;
            }

            return queryExists;
        }

        public static String GetQueryValue(this HttpRequestMessage request, String queryKey)
        {

            if (request.TryGetQueryValue(queryKey, out String queryVal))
            {
                return queryVal;
            }
            else
            {
                throw new KeyNotFoundException($"No query value available for key '{queryKey}'.");
            }
        }

        public static int InferSourceSystemId(this HttpRequestMessage request)
        {
            var sourceSystemId = 1;
            // Standard nodes always get 1. Otherwise "?SourceSystem=4" gives 4, while a
            // non-numeric value leaves the 0 set by TryParse, and that 0 is returned.
            if (!NodeConfiguration.IsStandard && request.TryGetQueryValue("sourceSystem", out string sourceStr))
            {
                if (!Int32.TryParse(sourceStr, out sourceSystemId))
                {
                    return sourceSystemId;
                }
            }
            return sourceSystemId;
        }

    }
}
