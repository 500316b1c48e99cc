/*
 * Enums for choosing a client certificate from a file or a certificate store, plus the store
 * location, the store name and the lookup key.
 */
namespace Continua.Modules.Builds.EventHandlers.AzureKeyVault
{
    public enum AzureKeyVaultCertificateSource
    {
        File,
        Store
    }
    
    /// <summary>
    /// Values 0 and 1 differ from .NET StoreLocation's 1 and 2, so only name-based conversion lines
    /// up.
    /// </summary>
    public enum CertificateStoreLocation
    {
        CurrentUser,
        LocalMachine
    }

    /// <summary>
    /// Names match .NET StoreName but the ordinals do not; the Descriptions give each store's
    /// display name with the member name in parentheses.
    /// </summary>
    public enum CertificateStoreName
    {
        [System.ComponentModel.Description("Personal (My)")]
        My,
        [System.ComponentModel.Description("Trusted Root Certification Authorities (Root)")]
        Root,
        [System.ComponentModel.Description("Intermediate Certification Authorities (CertificateAuthority)")]
        CertificateAuthority,
        [System.ComponentModel.Description("Trusted People (TrustedPeople)")]
        TrustedPeople,
        [System.ComponentModel.Description("Trusted Publishers (TrustedPublisher)")]
        TrustedPublisher,
        [System.ComponentModel.Description("Other People (AddressBook)")]
        AddressBook,
        [System.ComponentModel.Description("Third-Party Root Certification Authorities (AuthRoot)")]
        AuthRoot,
        [System.ComponentModel.Description("Untrusted Certificates (Disallowed)")]
        Disallowed,
    }
    
    public enum CertificateFindType
    {
        Thumbprint,
        Subject,
    }
}
