/*
 * Azure Key Vault sign-in choices; only DefaultAzureCredential has a Description giving display
 * text.
 */
namespace Continua.Modules.Builds.EventHandlers.AzureKeyVault
{
    public enum AzureKeyVaultAuthenticationType
    {
        ClientCredentials,
        ClientCertificate,
        [System.ComponentModel.Description("Default Azure credential")]
        DefaultAzureCredential
    }
}
