/*
 * Mail server contract for SMTP or Graph API senders. It covers validation with a message, sending
 * email, and encrypting, decrypting or removing sensitive values. Enabled is left out of
 * System.Text.Json output.
 */
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Services;

public interface IMailServer
{
    MailServerType Type { get; }
    bool IsValid(out string ValidationMessage);

    [JsonIgnore]
    bool Enabled { get; }
    Task SendEmailAsync(string to, string subject, string body);

    void EncryptSensitive();
    void DecryptSensitive();
    void RemoveSensitive();
}


public enum MailServerType
{
    Smtp,
    GraphApi
}
