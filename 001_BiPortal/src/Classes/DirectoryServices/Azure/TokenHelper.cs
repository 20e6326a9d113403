/*
 * Gets bearer tokens for one tenant with MSAL and wraps each in TokenCredentials. Tokens come
 * either from a username and password as a public client, or from client credentials with a secret
 * or certificate as a confidential client. The Key Vault overloads first read the username,
 * password, secret or certificate from a vault using DefaultAzureCredential, then pass them to the
 * plain methods. Each call builds a new client application and vault client, and none is kept
 * between calls.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;
using Azure.Security.KeyVault.Certificates;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Identity.Client;
using Microsoft.Rest;

namespace BiPortal.Classes.DirectoryServices.Azure
{
    internal class TokenHelper
    {
        /// <summary>
        /// Set once in the constructor; every MSAL application built here uses it with authority
        /// validation turned on.
        /// </summary>
        private readonly string _authority = string.Empty;

        internal TokenHelper (string tenantId)
        {
            // The tenant id is trimmed so that stray whitespace does not end up in the authority
            // URL.
            this._authority = "https://login.microsoftonline.com/" + tenantId.Trim ();
        }

        private SecretClientOptions SecretOptions
        {
            get
            {
                // Returns a new options object on every read. Exponential retry with a 2 s base,
                // capped at 16 s, for up to 5 retries gives waits of about 2, 4, 8, 16 and 16
                // seconds.
                return new SecretClientOptions
                {
                    Retry =
                    {
                        Delay = TimeSpan.FromSeconds (2),
                        MaxDelay = TimeSpan.FromSeconds (16),
                        MaxRetries = 5,
                        Mode = RetryMode.Exponential
                    }
                };
            }
        }

        private CertificateClientOptions CertOptions
        {
            get
            {
                // Same retry policy as SecretOptions, applied to the certificate client.
                return new CertificateClientOptions
                {
                    Retry =
                    {
                        Delay = TimeSpan.FromSeconds (2),
                        MaxDelay = TimeSpan.FromSeconds (16),
                        MaxRetries = 5,
                        Mode = RetryMode.Exponential
                    }
                };
            }
        }

        internal async Task<TokenCredentials> GetUserPasswordTokenAsync (string clientId, string username, string password, string[] scopes)
        {
            IPublicClientApplication userPasswordApplication = PublicClientApplicationBuilder.Create (clientId).WithAuthority (new Uri (_authority), true).Build ();

            // The plain password is copied character by character into a SecureString for the
            // username/password flow; an empty password gives an empty SecureString.
            SecureString pwSecure = new SecureString ();
            foreach (char pwChar in password)
            {
                pwSecure.AppendChar (pwChar);
            }

            // Username/password flow with no user interaction, so it fails for accounts that need
            // interactive steps such as MFA.
            AuthenticationResult result = await userPasswordApplication.AcquireTokenByUsernamePassword (scopes, username, pwSecure).ExecuteAsync ();

            return new TokenCredentials (result.AccessToken, "Bearer");
        }

        internal async Task<TokenCredentials> GetUserPasswordWithSecretTokenAsync (string clientId, string vaultUri, string secretUsername, string secretPassword, string[] scopes)
        {
            // Username and password are two separate vault secrets, read one after the other
            // before the token request.
            var username = await ReadSecretFromVaultAsync (vaultUri, secretUsername);
            var password = await ReadSecretFromVaultAsync (vaultUri, secretPassword);

            return await GetUserPasswordTokenAsync (clientId, username, password, scopes);
        }

        internal async Task<TokenCredentials> GetClientCredentialsWithSecretTokenAsync (string clientId, string secret, string[] scopes)
        {
            // Takes the secret value itself; the four-argument overload below reads it from a
            // vault first.
            IConfidentialClientApplication app = ConfidentialClientApplicationBuilder.Create (clientId).WithClientSecret (secret).WithAuthority (new Uri (_authority), true).Build ();

            AuthenticationResult result = await app.AcquireTokenForClient (scopes).ExecuteAsync ();

            return new TokenCredentials (result.AccessToken, "Bearer");
        }

        internal async Task<TokenCredentials> GetClientCredentialsWithSecretTokenAsync (string clientId, string vaultUri, string secretName, string[] scopes)
        {
            var secret = await ReadSecretFromVaultAsync (vaultUri, secretName);

            return await GetClientCredentialsWithSecretTokenAsync (clientId, secret, scopes);
        }

        internal async Task<TokenCredentials> GetClientCredentialsWithCertificateTokenAsync (string clientId, string vaultUri, string certificateName, string[] scopes)
        {
            var cert = await ReadCertificateFromVaultAsync (vaultUri, certificateName);
            // The certificate downloaded from the vault signs the client assertion, so it has to
            // include its private key.
            IConfidentialClientApplication app = ConfidentialClientApplicationBuilder.Create (clientId).WithCertificate (cert).WithAuthority (new Uri (_authority), true).Build ();

            AuthenticationResult result = await app.AcquireTokenForClient (scopes).ExecuteAsync ();

            return new TokenCredentials (result.AccessToken, "Bearer");
        }

        private async Task<System.Security.Cryptography.X509Certificates.X509Certificate2> ReadCertificateFromVaultAsync (string vaultUri, string certificateName)
        {
            // DefaultAzureCredential(false) leaves out interactive browser sign-in, so vault
            // access uses only non-interactive credentials.
            var certClient = new CertificateClient (new Uri (vaultUri), new DefaultAzureCredential (false), CertOptions);

            var cert = await certClient.DownloadCertificateAsync (certificateName);
            return cert.Value;   
        }

        internal async Task<string> ReadSecretFromVaultAsync (string vaultUri, string secretName)
        {
            var secretClient = new SecretClient (new Uri (vaultUri), new DefaultAzureCredential (false), SecretOptions);

            // No version is given, so the current version of the secret is read. The outer Value
            // is the KeyVaultSecret and the inner Value is its string.
            var secret = await secretClient.GetSecretAsync (secretName);
            return secret.Value.Value;
        }
    }
}
