/*
 * Loads and saves the mail server settings as JSON in a single SystemInstance row named
 * "MailServer". Get reads the stored "Type" property to choose which IMailServer class to
 * deserialize into, and falls back to a new SmtpMailServer when no row exists. It then decrypts
 * the sensitive fields and strips them unless the caller asks for them. Persist encrypts before
 * serializing, so the stored JSON holds encrypted secrets and every load must decrypt.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Services
{
    public class MailServerFactory
    {
        readonly static string _systemInstanceName = "MailServer";
        /// <summary>
        /// Name of the JSON property that holds the server type.
        /// </summary>
        readonly static string _persistedTypeName = "Type";

        internal static IMailServer Get(bool GetSensitiveSettings)
        {
            IMailServer _mailServer = new SmtpMailServer();

            using (BiPortalDbContext _db = new BiPortalDbContext())
            {
                SystemInstance _systemInstance = _db.SystemInstance.FirstOrDefault(x => x.Name == _systemInstanceName);

                if (_systemInstance != null)
                {
                    MailServerType _mailServerType = GetMailServerType(_systemInstance.Value);

                    // A type matching neither case keeps the default SmtpMailServer built above.
                    switch (_mailServerType)
                    {
                        case MailServerType.Smtp:
                            _mailServer = JsonConvert.DeserializeObject<SmtpMailServer>(_systemInstance.Value);
                            break;

                        case MailServerType.GraphApi:
                            _mailServer = JsonConvert.DeserializeObject<GraphApiMailServer>(_systemInstance.Value);
                            break;
                    }
                }
            }

            // Also runs on the default instance, where an empty password is left untouched.
            _mailServer.DecryptSensitive();

            if (!GetSensitiveSettings)
                _mailServer.RemoveSensitive();

            return _mailServer;
        }

        internal static async Task Persist(BiPortalDbContext ctx, IMailServer ms, bool createOnly = false)
        {
            // For SmtpMailServer the password property itself is replaced, so the object passed in
            // holds the encrypted value after this call.
            ms.EncryptSensitive();
            string mailServerString = JsonConvert.SerializeObject(ms);

            SystemInstance _systemInstance = ctx.SystemInstance.FirstOrDefault(x => x.Name == _systemInstanceName);

            if (_systemInstance == null)
            {
                _systemInstance = new SystemInstance { Name = _systemInstanceName, Value = mailServerString };
                ctx.SystemInstance.Add(_systemInstance);
            }
            else
            {
                // With createOnly true an existing row is left as it is, so a default can be
                // seeded without overwriting saved settings.
                if (!createOnly)
                    _systemInstance.Value = mailServerString;
            }
            await ctx.SaveChangesAsync();
        }

        static MailServerType GetMailServerType(string value)
        {
            JObject _jObject = JObject.Parse(value);
            // GetValueAsType and ParseEnum come from the project's Utils namespace; the value read
            // is the Type property written when the server object was serialized.
            return _jObject.GetValueAsType<string>(_persistedTypeName).ParseEnum<MailServerType>();
        }
    }
}
