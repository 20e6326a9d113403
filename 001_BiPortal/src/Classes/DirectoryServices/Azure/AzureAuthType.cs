/*
 * Azure authentication modes; several read credentials from Key Vault.
 */
namespace BiPortal.Classes.DirectoryServices.Azure;

public enum AzureAuthType
{
    None,
    Ropc,
    ClientCredentials,
    ClientCredentialsFromKeyVaultSecret,
    ClientCredentialsFromKeyVaultCert,
    RopcFromKeyVault
}
