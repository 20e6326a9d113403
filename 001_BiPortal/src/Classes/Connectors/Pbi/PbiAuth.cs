/*
 * Obtains Power BI API bearer credentials for one PbiConfiguration. The constructor builds a
 * TokenHelper for the configured tenant, and GetTokenCredentials then chooses a grant from
 * AuthType. The stored password or secret is decrypted just before use. The Key Vault variants
 * instead pass the vault URI and the secret or certificate name on to TokenHelper.
 */
using System;
using System.Threading.Tasks;
using BiPortal.Classes.DirectoryServices.Azure;
using BiPortal.Classes.Utils;
using Microsoft.Rest;

namespace BiPortal.Classes.Connectors.Pbi
{
    internal class PbiAuth
    {
        private PbiConfiguration Config { get; set; }
        private TokenHelper TokenHelper { get; set; }

        /// <summary>
        /// The .default scope requests the permissions already granted to the application on the
        /// Power BI API instead of listing them one by one.
        /// </summary>
        private readonly string[] PowerBiApiScopes = new string[] { "https://analysis.windows.net/powerbi/api/.default" };

        internal PbiAuth(PbiConfiguration config)
        {
            Config = config;
            TokenHelper = new TokenHelper(Config.TenantId);
        }

        internal async Task<TokenCredentials> GetTokenCredentials()
        {
            switch (Config.AuthType)
            {
                case AzureAuthType.Ropc:
                    return await TokenHelper.GetUserPasswordTokenAsync(Config.ApplicationId, Config.UserName, Encryption.Decrypt(Config.Password), PowerBiApiScopes);
                case AzureAuthType.ClientCredentials:
                    return await TokenHelper.GetClientCredentialsWithSecretTokenAsync(Config.ApplicationId, Encryption.Decrypt(Config.Secret), PowerBiApiScopes);
                case AzureAuthType.ClientCredentialsFromKeyVaultSecret:
                    return await TokenHelper.GetClientCredentialsWithSecretTokenAsync(Config.ApplicationId, Config.VaultUri, Config.SecretName, PowerBiApiScopes);
                case AzureAuthType.ClientCredentialsFromKeyVaultCert:
                    return await TokenHelper.GetClientCredentialsWithCertificateTokenAsync(Config.ApplicationId, Config.VaultUri, Config.CertificateName, PowerBiApiScopes);
                // An AuthType outside the four handled values fails here rather than returning
                // null credentials.
                default:
                    throw new Exception("Could not determine authentication type for requesting Power BI token.");
            }
        }
    }
}
