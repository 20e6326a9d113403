/*
 * SMTP version of IMailServer. Its settings are serialized to JSON, except Enabled, which is
 * computed and skipped by the serializer. The sender password is the only sensitive field:
 * EncryptSensitive and DecryptSensitive replace it in place when it is non-empty, and
 * RemoveSensitive blanks it, so it holds plain or encrypted text depending on the last call.
 * IsValid checks the required fields and the port limit, and SendEmailAsync builds an HTML message
 * and sends it on a thread-pool task.
 */
using Newtonsoft.Json;
using BiPortal.Classes.Utils;
using System;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Services
{
    public class SmtpMailServer : IMailServer
    {
        const int SMTP_PORT_MAX = 65535;

        /// <summary>
        /// Serialized without JsonIgnore, so the stored JSON carries the type that the factory
        /// reads back.
        /// </summary>
        public MailServerType Type => MailServerType.Smtp;
        [JsonIgnore]
        public bool Enabled
        {
            get
            {
                // Compares only against empty and zero, so null strings count as set; because the
                // port defaults to 0, a new instance is not enabled.
                return
                    SmtpServer != string.Empty &&
                    SmtpPort != 0 &&
                    SenderEmail != string.Empty;
            }
        }
        public string SmtpServer { get; set; } = string.Empty;
        public int SmtpPort { get; set; } = 0;
        public string SenderEmail { get; set; } = string.Empty;
        public string AlternativeSenderEmail { get; set; } = string.Empty;
        public string SenderPassword { get; set; } = string.Empty;
        public bool SmtpSsl { get; set; } = true;

        public void DecryptSensitive()
        {
            if (SenderPassword != null && SenderPassword.Length > 0)
            {
                SenderPassword = Encryption.Decrypt(SenderPassword);
            }
        }

        public void EncryptSensitive()
        {
            if (SenderPassword != null && SenderPassword.Length > 0)
            {
                SenderPassword = Encryption.Encrypt(SenderPassword);
            }
        }

        public void RemoveSensitive()
        {
            SenderPassword = string.Empty;
        }

        /// <summary>
        /// A port of 70000 passes the Enabled check and then fails here; the missing-field check
        /// runs first, so its message takes priority.
        /// </summary>
        public bool IsValid(out string ValidationMessage)
        {
            if (!Enabled)
            {
                ValidationMessage = "Smtp Server, Port and Sender Email are required.";
                return false;
            }
            else if (SmtpPort > SMTP_PORT_MAX)
            {
                ValidationMessage = "Provided SMTP port is greater than allowed value";
                return false;
            }
            else
            {
                ValidationMessage = "";
                return true;
            }
        }

        public async Task SendEmailAsync(string to, string subject, string body)
        {
            // ToLower makes the check case-insensitive, so "<SCRIPT" is rejected too; it throws
            // before any message or client is created.
            if (body.ToLower().Contains("<script"))
                throw new Exception("Possible Cross Site Scripting attempt detected.");

            // The constructor's from address is SenderEmail, but From and Sender then switch to
            // AlternativeSenderEmail when it is set; login credentials always use SenderEmail.
            MailMessage message = new MailMessage(SenderEmail, to, subject, body)
            {
                From = new MailAddress(string.IsNullOrEmpty(AlternativeSenderEmail) ? SenderEmail : AlternativeSenderEmail),
                Sender = new MailAddress(string.IsNullOrEmpty(AlternativeSenderEmail) ? SenderEmail : AlternativeSenderEmail),
                IsBodyHtml = true
            };

            SmtpClient client = new SmtpClient
            {
                Host = SmtpServer,
                Credentials = new NetworkCredential { UserName = SenderEmail, Password = SenderPassword },
                Port = SmtpPort,
                EnableSsl = SmtpSsl
            };

            // The synchronous Send runs on a thread-pool task, so the caller awaits without
            // blocking its own thread.
            await Task.Run(() => client.Send(message));
        }
    }
}
