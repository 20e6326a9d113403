/*
 * Stores a configured HTTP request (URL, method, headers, body and content type) and maps the
 * stored method text to an HttpMethod.
 */
using System;
using System.Net.Http;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class HttpCall : SourcedRecord
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Body { get; set; }
        public string Headers { get; set; }
        public string Method { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// This property is not mapped to a column. Matching is exact and case-sensitive: "POST"
        /// gives HttpMethod.Post, while "post", "PATCH" or a null Method fall to the default case
        /// and throw.
        /// </summary>
        [NotMapped]
        internal HttpMethod GetHttpMethod
        {
            get
            {
                switch(Method)
                {
                    case "GET":
                        return HttpMethod.Get;
                    case "DELETE":
                        return HttpMethod.Delete;
                    case "HEAD":
                        return HttpMethod.Head;
                    case "POST":
                        return HttpMethod.Post;
                    case "PUT":
                        return HttpMethod.Put;
                    case "TRACE":
                        return HttpMethod.Trace;
                    default:
                        throw new Exception($"{Method} is not a valid HTTP method");

                }
            }
        }
    }
}
