/*
 * Embedding provider contract: it builds an embed token from settings plus parameter values given
 * as a string or a JSON array, and turns an exception into an HTTP response.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace BiPortal.Classes.EmbedApi
{
    public interface IEmbedding
    {
        Task<string> GetEmbedTokenAsync(List<EmbedSetting> settings, string paramValues);
        Task<string> GetEmbedTokenAsync(List<EmbedSetting> settings, JArray paramValues);

        HttpResponseMessage ErrorResponse(Exception ex);
    }
}
