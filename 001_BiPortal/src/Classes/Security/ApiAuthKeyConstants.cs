/*
 * Names the request header that carries the API key.
 */
namespace BiPortal.Classes.Security
{
    public class ApiAuthKeyConstants
    {
        public const string API_KEY_HEADER = "ApiKey";
    }
}
