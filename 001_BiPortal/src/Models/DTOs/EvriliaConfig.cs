namespace BiPortal.Models.DTOs
{
    /// <summary>
    /// Credentials used to fetch a Evrilia token.
    /// </summary>
    public class EvriliaConfig
    {
        public string Email { get; set; }

        public string Password { get; set; }

        internal HttpCallConfig GetHttpCallConfig
        {
            get
            {
                var ret = new HttpCallConfig();
                ret.Name = "Get Evrilia Token";
                // Values are concatenated without escaping, so a quote or backslash in either
                // value changes the JSON.
                ret.Body = "{\"email\":\"" + Email + "\", \"password\":\"" + Password + "\"}";
                ret.ContentType = "application/json";
                ret.Headers = "[]";
                ret.Method = "POST";
                ret.Url = "https://portal.evrilia.io/api/auth/gettoken";
                return ret;
            }
        }
    }
}
