/*
 * Sends one HTML email through Microsoft Graph, using one of five Azure sign-in modes chosen by
 * AuthType. Enabled and IsValid check that the fields the chosen mode needs are filled in.
 * SendEmailAsync gets a token for that mode, builds the message, and posts it from the account
 * that matches the mode. Encrypt, Decrypt and Remove act only on Password, so the caller decides
 * which form Password is in when SendEmailAsync reads it.
 */
using BiPortal.Classes.DirectoryServices.Azure;
using BiPortal.Classes.Utils;
using Microsoft.Graph;
using Microsoft.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Services
{
    public class GraphApiMailServer : IMailServer
    {
        /// <summary>
        /// Selects the token flow, the required fields and the send endpoint; Ropc is used until
        /// something sets it.
        /// </summary>
        public AzureAuthType AuthType { get; set; } = AzureAuthType.Ropc;
        public string Upn { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        /// <summary>
        /// The *Name properties hold names of Key Vault entries at VaultUri, not the values
        /// themselves; their values are read from the vault at send time.
        /// </summary>
        public string UpnSecretName { get; set; } = string.Empty;
        public string PasswordSecretName { get; set; } = string.Empty;
        public string ClientSecretName { get; set; } = string.Empty;
        public string CertificateName { get; set; } = string.Empty;
        public string VaultUri { get; set; } = string.Empty;

        /// <summary>
        /// Asks for the app's statically granted Graph permissions, which is the scope form that
        /// both the user-password and client-credential flows accept.
        /// </summary>
        private readonly string[] ApiScopes = new[] { "https://graph.microsoft.com/.default" };
        public MailServerType Type { get { return MailServerType.GraphApi; } }

        [JsonIgnore]
        public bool Enabled 
        {
            // Only the empty string counts as missing, so a null field passes this check. For
            // example, ClientCredentials with TenantId, ClientId, Upn and ClientSecret all
            // non-empty returns true even if Password is empty.
            get
            {
                switch (AuthType)
                {
                    case AzureAuthType.Ropc:
                        return Upn != string.Empty && ClientId != string.Empty && TenantId != string.Empty && Password != string.Empty;
                    case AzureAuthType.RopcFromKeyVault:
                        return TenantId != string.Empty && ClientId != string.Empty && UpnSecretName != string.Empty && PasswordSecretName != string.Empty && VaultUri != string.Empty;
                    case AzureAuthType.ClientCredentials:
                        return TenantId != string.Empty && ClientId != string.Empty && Upn != string.Empty && ClientSecret != string.Empty;
                    case AzureAuthType.ClientCredentialsFromKeyVaultCert:
                        return TenantId != string.Empty && ClientId != string.Empty && UpnSecretName != string.Empty && CertificateName != string.Empty && VaultUri != string.Empty;
                    case AzureAuthType.ClientCredentialsFromKeyVaultSecret:
                        return TenantId != string.Empty && ClientId != string.Empty && UpnSecretName != string.Empty && ClientSecretName != string.Empty && VaultUri != string.Empty;
                    default:
                        throw new Exception($"Mail server auth type invalid or unknown - {AuthType}.");
                }
            }
        }

        /// <summary>
        /// Only a non-null, non-empty Password is changed, so calling this on a blank configuration
        /// does nothing.
        /// </summary>
        public void DecryptSensitive()
        {
            if (Password != null && Password.Length > 0)
            {
                Password = Encryption.Decrypt(Password);
            }
        }

        /// <summary>
        /// Calling this twice with no Decrypt in between encrypts text that is already encrypted,
        /// so each call must be paired with one DecryptSensitive.
        /// </summary>
        public void EncryptSensitive()
        {
            if (Password != null && Password.Length > 0)
            {
                Password = Encryption.Encrypt(Password);
            }
        }

        /// <summary>
        /// Clears Password only; ClientSecret and the other fields keep their values.
        /// </summary>
        public void RemoveSensitive()
        {
            Password = string.Empty;
        }

        /// <summary>
        /// Reads Enabled first, so an unknown AuthType throws from Enabled before any message is
        /// picked. Otherwise the message names every field the mode needs, not just the empty ones.
        /// </summary>
        public bool IsValid(out string ValidationMessage)
        {
            if (!Enabled)
            {
                switch (AuthType)
                {
                    case AzureAuthType.Ropc:
                        ValidationMessage = "Upn, Password, Tenant Id, and Client Id are required.";
                        break;
                    case AzureAuthType.RopcFromKeyVault:
                        ValidationMessage = "Vault Uri, Upn Secret Name, Password Secret Name, Tenant Id, and Client Id are required.";
                        break;
                    case AzureAuthType.ClientCredentials:
                        ValidationMessage = "Upn, Tenant Id, Client Id, and Client Secret are required.";
                        break;
                    case AzureAuthType.ClientCredentialsFromKeyVaultCert:
                        ValidationMessage = "Vault Uri, Upn Secret Name, Client Certificate Name, Tenant Id, and Client Id are required.";
                        break;
                    case AzureAuthType.ClientCredentialsFromKeyVaultSecret:
                        ValidationMessage = "Vault Uri, Upn Secret Name, Client Secret Name, Tenant Id, and Client Id are required.";
                        break;
                    default:
                        throw new Exception($"Mail server auth type invalid or unknown - {AuthType}.");
                }

                return false;
            }

            ValidationMessage = "";
            return true;
        }

        /// <summary>
        /// The script-tag check runs before any token request, so a rejected body makes no network
        /// call. Failures from the token helper, the Key Vault or Graph are not caught here and
        /// reach the awaiting caller.
        /// </summary>
        public async Task SendEmailAsync(string to, string subject, string body)
        {
            // Basic xss protection.
            if (body.ToLower().Contains("<script")) throw new Exception("Possible Cross Site Scripting attempt detected.");

            // Get a token for graph.
            var tokenHelper = new TokenHelper(TenantId);
            // The token is set in the first switch and captured by the authentication delegate
            // below, so that switch must assign it before any Graph request is made.
            TokenCredentials token = null;
            switch (AuthType)
            {
                case AzureAuthType.Ropc:
                    token = await tokenHelper.GetUserPasswordTokenAsync(ClientId, Upn, Password, ApiScopes);
                    break;
                case AzureAuthType.RopcFromKeyVault:
                    token = await tokenHelper.GetUserPasswordWithSecretTokenAsync(ClientId, VaultUri, UpnSecretName, PasswordSecretName, ApiScopes);
                    break;
                case AzureAuthType.ClientCredentials:
                    token = await tokenHelper.GetClientCredentialsWithSecretTokenAsync(ClientId, ClientSecret, ApiScopes);
                    break;
                case AzureAuthType.ClientCredentialsFromKeyVaultSecret:
                    token = await tokenHelper.GetClientCredentialsWithSecretTokenAsync(ClientId, VaultUri, ClientSecretName, ApiScopes);
                    break;
                case AzureAuthType.ClientCredentialsFromKeyVaultCert:
                    token = await tokenHelper.GetClientCredentialsWithCertificateTokenAsync(ClientId, VaultUri, CertificateName, ApiScopes);
                    break;
                default:
                    throw new Exception($"Mail server auth type invalid or unknown - {AuthType}.");
            }

            // Build the message.
            Message message = new Message
            {
                Subject = subject,
                Body = new ItemBody
                {
                    ContentType = BodyType.Html,
                    Content = body
                },
                ToRecipients = new List<Recipient>()
                {
                    new Recipient
                    {
                        // One recipient only; the address is passed to Graph exactly as given.
                        EmailAddress = new EmailAddress { Address = to}
                    }
                }
            };

            // Send graph request to microsoft and get the results.
            GraphServiceClient graphServiceClient = new GraphServiceClient(new DelegateAuthenticationProvider(async (requestMessage) => {
                // Get the jwt token.
                await token.ProcessHttpRequestAsync(requestMessage, CancellationToken.None);
            }));

            // Password flows act as a signed-in user, so mail goes through Me. Client-credential
            // tokens carry no user, so the sending mailbox must be named explicitly through
            // Users[...].
            switch (AuthType)
            {
                case AzureAuthType.Ropc:
                case AzureAuthType.RopcFromKeyVault:
                    // The false argument stops Graph from saving a copy in the sender's Sent
                    // Items.
                    await graphServiceClient.Me.SendMail(message, false).Request().PostAsync();
                    break;
                case AzureAuthType.ClientCredentials:
                    await graphServiceClient.Users[Upn].SendMail(message, false).Request().PostAsync();
                    break;
                case AzureAuthType.ClientCredentialsFromKeyVaultSecret:
                case AzureAuthType.ClientCredentialsFromKeyVaultCert:
                    // A second vault read, after the one made for the token, supplies the sender
                    // UPN. An empty or wrong value fails at the Graph call, not here.
                    string upnSecretValue = await tokenHelper.ReadSecretFromVaultAsync(VaultUri, UpnSecretName);
                    await graphServiceClient.Users[upnSecretValue].SendMail(message, false).Request().PostAsync();
                    break;
                default:
                    throw new Exception($"Mail server auth type invalid or unknown - {AuthType}.");
            }
        }
    }
}
