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
                // The body is serialized, so a quote or backslash in either value stays inside its
                // string.
                ret.Body = Newtonsoft.Json.JsonConvert.SerializeObject(new { email = Email ?? string.Empty, password = Password ?? string.Empty });
                ret.ContentType = "application/json";
                ret.Headers = "[]";
                ret.Method = "POST";
                ret.Url = "https://portal.evrilia.io/api/auth/gettoken";
                return ret;
            }
        }
    }
}
