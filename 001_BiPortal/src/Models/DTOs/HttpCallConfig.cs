namespace BiPortal.Models.DTOs
{
    /// <summary>
    /// Describes one outbound HTTP request.
    /// </summary>
    public class HttpCallConfig
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Headers are kept as a single string; EvriliaConfig sets it to an empty JSON array.
        /// </summary>
        public string Headers { get; set; }
        public string Method { get; set; }
        public string ContentType { get; set; }
    }
}
