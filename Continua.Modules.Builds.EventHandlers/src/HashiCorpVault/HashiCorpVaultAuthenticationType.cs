/*
 * HashiCorp Vault authentication methods; every member except Token carries a Description giving
 * display text.
 */
namespace Continua.Modules.Builds.EventHandlers.HashiCorpVault
{
    public enum HashiCorpVaultAuthenticationType
    {
        Token,
        [System.ComponentModel.Description("AppRole")]
        AppRole,
        [System.ComponentModel.Description("Username and Password")]
        UserPass,
        [System.ComponentModel.Description("LDAP")]
        LDAP
    }
}
