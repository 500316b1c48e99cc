/*
 * Reads one secret from Azure Key Vault during a build and writes its value into a secure build
 * variable. The attributed properties hold the settings, and Validate checks their raw values,
 * throwing a ValidationException at the first problem. Execute expands expressions for the current
 * build and calls CreateCredential, which uses LoadCertificate for certificate sign-in. It then
 * fetches the secret with a SecretClient and stores the value through the execution context.
 * ClientSecret and CertificatePassword are encrypted by SetProtectedPropertyValue and decrypted
 * only when a credential is built. Each error path returns Failed or Successful according to
 * FailBuildOnError, and a stop request returns Canceled.
 */
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.EventHandlers.AzureKeyVault;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    /// <summary>
    /// The attributes list the plug-in under the "Secrets" category and put the Authentication
    /// group (order 1) before the Options group (order 2) in the editor.
    /// </summary>
    [Serializable]
    [PlugIn(
        "Secrets",
        "Get Azure Key Vault Secret",
        HelpUrlKey = "AzureKeyVaultBuildEventHandlerPlugInHelp",
        HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInCategoryDescription("When To Run", "Configure when this event handler will run during the build.")]
    [PlugInCategoryDescription("Behaviour", "Configure options for this event handler.")]
    public class GetAzureKeyVaultBuildEventHandlerPlugIn : SelectableBuildEventHandlerPlugIn
    {
        /// <summary>
        /// Each enum property whose attribute names a Default gets that same value here, so a newly
        /// built instance matches what the editor shows as its default.
        /// </summary>
        public GetAzureKeyVaultBuildEventHandlerPlugIn()
        {
            // With BuildStatus set to Any, the default handler runs on the build-created event
            // whatever status the build has.
            BuildEvent = BuildEventType.OnBuildCreated;
            BuildStatus = BuildEventStatusType.Any;
            AuthenticationType = AzureKeyVaultAuthenticationType.ClientCredentials;
            // Certificate/store defaults
            CertificateSource = AzureKeyVaultCertificateSource.File;
            CertStoreLocation = CertificateStoreLocation.CurrentUser;
            CertStoreName = CertificateStoreName.My;
            CertificateFindBy = CertificateFindType.Thumbprint;
        }

        #region Static

        /// <summary>
        /// Uses the raw property text, so an expression appears as typed and not expanded. Only
        /// null is replaced: SecretName "db-pass" with VariableName null gives "Retrieves secret
        /// 'db-pass' from Azure Key Vault and sets variable '(not set)'", while an empty name gives
        /// ''.
        /// </summary>
        public override string GetDescription(IBuildEventHandlerDescriptionContext context)
        {
            var secretName = SecretName ?? "(not set)";
            var variableName = VariableName ?? "(not set)";

            return $"Retrieves secret '{secretName}' from Azure Key Vault and sets variable '{variableName}'";
        }

        /// <summary>
        /// Three outcomes. Guid.Empty gives "for all stages". A set stage on a stage event gives
        /// "for stage 'Build'", or "for all stages" if the name lookup is blank. A set stage on a
        /// non-stage event gives an empty string, so the result ends in a trailing space.
        /// </summary>
        public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context)
        {
            string stage = "for all stages";
            if (StageDefinitionId != Guid.Empty)
            {
                // The stage name is looked up only when a specific stage is chosen. A stale id
                // that yields a blank name falls back to the all-stages text.
                var stageName = context.GetStageName(StageDefinitionId);
                stage = BuildEvent.IsStageEvent
                    ? (!string.IsNullOrWhiteSpace(stageName) ? $"for stage '{stageName}'" : "for all stages")
                    : string.Empty;
            }

            return $"Handles event '{BuildEvent.DisplayName}' {stage}";
        }

        public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context)
        {
            // Events that carry no status ignore BuildStatus, so a stored Failed value is not
            // reported for them.
            if (!BuildEvent.HasStatus)
                return "Any build status";

            // Every status other than Any and Failed is described as success.
            return BuildStatus switch
            {
                BuildEventStatusType.Any => "Any build status",
                BuildEventStatusType.Failed => "Runs when build status indicates failure",
                _ => "Runs when build status indicates success"
            };
        }

        #endregion

        #region Plugin Properties

        /// <summary>
        /// Expression validation lets the URL contain build variables. Validate checks the absolute
        /// URL form only when the text is not an expression, and Execute expands it before creating
        /// the client.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty(
            "Key Vault",
            "Vault URL",
            Type = PlugInPropertyType.Text,
            Order = 1,
            Expandable = true,
            Validation = PluginValidationType.Expression,
            PlaceHolderText = "https://myvault.vault.azure.net/",
            Description = "The URL of the Azure Key Vault.",
            HoverInformation = "Found in the Azure Portal under your Key Vault's Overview page. Format: <code>https://{vault-name}.vault.azure.net/</code>")]
        public string VaultUrl { get; set; }

        /// <summary>
        /// Expanded for the current build in Execute. The expanded name is sent to the vault as it
        /// is, with no further blank check.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty(
            "Key Vault",
            "Secret Name",
            Type = PlugInPropertyType.Text,
            Order = 2,
            Expandable = true,
            Validation = PluginValidationType.Expression,
            PlaceHolderText = "my-secret",
            Description = "The name of the secret to retrieve from the Key Vault.",
            HoverInformation = "The name of the secret as shown in the Azure Portal under Key Vault &gt; Secrets. This is the identifier, not the secret value itself.")]
        public string SecretName { get; set; }

        /// <summary>
        /// Whitespace-only text counts as blank and makes Execute request the current version. No
        /// validation is done on the format.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty(
            "Key Vault",
            "Secret Version",
            Type = PlugInPropertyType.Text,
            Order = 3,
            Expandable = true,
            Description = "Leave blank to retrieve the latest version of the secret.",
            HoverInformation = "Each secret version has a unique identifier (GUID). Found in the Azure Portal under Key Vault &gt; Secrets &gt; {secret} &gt; Versions. Leave blank to always retrieve the current version.")]
        public string SecretVersion { get; set; }

        /// <summary>
        /// The one key value that is not expanded. It is passed as it stands to
        /// SetBuildVariableValue, and a false result there is logged as a failure. The editor lists
        /// only variables tagged "Secure".
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty(
            "Variable",
            "Secure Variable Name",
            Type = PlugInPropertyType.NameValue,
            Order = 4,
            IsRequired = true,
            UseSmallInputBox = true,
            Description = "Select the secure build variable to set with the retrieved secret value. Only variables with Password type or Mask Value enabled are listed.",
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterTagFilter = "Secure",
            ValueOptionsGetterBlankSelectionText = "Select a secure build variable")]
        public string VariableName { get; set; }

        /// <summary>
        /// Selects the branch taken in both Validate and CreateCredential. Any value other than
        /// ClientCredentials or ClientCertificate falls to the DefaultAzureCredential branch, which
        /// needs no fields from this class.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty(
            "Authentication",
            "Authentication Type",
            Group = "Authentication",
            Default = "ClientCredentials",
            Order = 10,
            UseSmallInputBox = true,
            Type = PlugInPropertyType.NameValue,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Select the method used to authenticate with Azure Key Vault.",
            HoverInformation = "<strong>Client Credentials</strong> — Authenticates with Tenant ID, Client ID and Client Secret.<br/><br/>" +
                               "<strong>Client Certificate</strong> — Authenticates with Tenant ID, Client ID and an X.509 certificate.<br/><br/>" +
                               "<strong>Default Azure Credential</strong> — Uses the ambient identity on the server. Tries in order: " +
                               "Managed Identity, system environment variables (<code>AZURE_TENANT_ID</code>, <code>AZURE_CLIENT_ID</code>, <code>AZURE_CLIENT_SECRET</code>), " +
                               "Azure CLI, Azure PowerShell. Will not prompt interactively.<br/><br/>" +
                               "<em>Note: Environment variables must be set as system-level variables on the server machine " +
                               "before the Continua Server service starts.</em>")]
        public AzureKeyVaultAuthenticationType AuthenticationType { get; set; }

        /// <summary>
        /// Required by both explicit credential types. It is checked raw in Validate and checked
        /// again after expansion in CreateCredential, because an expression can expand to nothing.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty(
            "Authentication",
            "Tenant ID",
            Group = "Authentication",
            Type = PlugInPropertyType.Text,
            Order = 11,
            Expandable = true,
            PlaceHolderText = "00000000-0000-0000-0000-000000000000",
            HoverInformation = "Found in Azure Portal &gt; Microsoft Entra ID &gt; Overview &gt; Tenant ID. Also known as the Directory ID.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCredentials,ClientCertificate")]
        public string TenantId { get; set; }

        /// <summary>
        /// IsUserNameField pairs this field with ClientSecret, which sets
        /// HasAssociatedUserNameField.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty(
            "Authentication",
            "Client ID",
            Group = "Authentication",
            Type = PlugInPropertyType.Text,
            Order = 12,
            IsUserNameField = true,
            Expandable = true,
            PlaceHolderText = "00000000-0000-0000-0000-000000000000",
            HoverInformation = "Found in Azure Portal &gt; App Registrations &gt; {your app} &gt; Overview &gt; Application (client) ID.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCredentials,ClientCertificate")]
        public string ClientId { get; set; }

        /// <summary>
        /// Holds ciphertext once set through SetProtectedPropertyValue. CreateCredential decrypts
        /// it first and then expands the plain text, so the decrypted secret may itself contain a
        /// build expression.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty(
            "Authentication",
            "Client Secret",
            Group = "Authentication",
            Type = PlugInPropertyType.Password,
            Order = 13,
            HasAssociatedUserNameField = true,
            Expandable = true,
            HoverInformation = "Created in Azure Portal &gt; App Registrations &gt; {your app} &gt; Certificates &amp; secrets &gt; Client secrets. Note that client secrets have an expiry date.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCredentials")]
        public string ClientSecret { get; set; }

        /// <summary>
        /// LoadCertificate treats File as a path and every other value as a certificate store
        /// lookup. Validate splits the cases the same way.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty(
            "Authentication",
            "Certificate Source",
            Group = "Authentication",
            Default = "File",
            Order = 14,
            Type = PlugInPropertyType.NameValue,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            UseSmallInputBox = true,
            Description = "Specify the certificate from a file path or from the Windows certificate store.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCertificate")]
        public AzureKeyVaultCertificateSource CertificateSource { get; set; }

        /// <summary>
        /// Expanded at run time, and the file must exist on the server (File.Exists) before loading
        /// is tried.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty(
            "Authentication",
            "Certificate Path",
            Group = "Authentication",
            Type = PlugInPropertyType.Text,
            Order = 15,
            Expandable = true,
            UseFileSpecs = true,
            FileSpecs = "pfx|pem",
            Description = "Path to the certificate file (PFX or PEM).",
            HoverInformation = "The full path to a PFX or PEM certificate file on the Continua CI server. The certificate must have a private key and be registered in the Azure App Registration.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCertificate")]
        [VisibilityRule("CertificateSource", PlugInRuleOperator.Matches, "File")]
        public string CertificatePath { get; set; }

        /// <summary>
        /// Stored encrypted like ClientSecret. The blank test in LoadCertificate runs on the stored
        /// text, and only a non-blank value is decrypted, expanded and passed to the certificate
        /// constructor.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty(
            "Authentication",
            "Certificate Password",
            Group = "Authentication",
            Type = PlugInPropertyType.Password,
            Order = 16,
            Expandable = true,
            Description = "Password for the certificate file. Leave blank if the certificate is not password-protected.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCertificate")]
        [VisibilityRule("CertificateSource", PlugInRuleOperator.Matches, "File")]
        public string CertificatePassword { get; set; }

        /// <summary>
        /// LoadCertificate maps LocalMachine to StoreLocation.LocalMachine and every other value to
        /// StoreLocation.CurrentUser.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty(
            "Authentication",
            "Store Location",
            Group = "Authentication",
            Default = "CurrentUser",
            Order = 17,
            UseSmallInputBox = true,
            Type = PlugInPropertyType.NameValue,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "The location of the Windows certificate store to search.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCertificate")]
        [VisibilityRule("CertificateSource", PlugInRuleOperator.Matches, "Store")]
        public CertificateStoreLocation CertStoreLocation { get; set; }

        /// <summary>
        /// Turned into a framework StoreName by name, so each member's name must match a StoreName
        /// member (My gives StoreName.My). A name that does not parse raises a ValidationException.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty(
            "Authentication",
            "Store Name",
            Group = "Authentication",
            Default = "My",
            Order = 18,
            Type = PlugInPropertyType.NameValue,
            UseSmallInputBox = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "The name of the Windows certificate store to search. Default is Personal (My).")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCertificate")]
        [VisibilityRule("CertificateSource", PlugInRuleOperator.Matches, "Store")]
        public CertificateStoreName CertStoreName { get; set; }

        /// <summary>
        /// LoadCertificate searches by subject only for Subject and by thumbprint for any other
        /// value. Validate requires a value only for these two choices.
        /// </summary>
        [DataMember(Order = 19)]
        [PlugInProperty(
            "Authentication",
            "Find By",
            Group = "Authentication",
            Default = "Thumbprint",
            Order = 19,
            UseSmallInputBox = true,
            Type = PlugInPropertyType.NameValue,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "How to find the certificate in the store.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCertificate")]
        [VisibilityRule("CertificateSource", PlugInRuleOperator.Matches, "Store")]
        public CertificateFindType CertificateFindBy { get; set; }

        /// <summary>
        /// Outer whitespace is trimmed after expansion, and the search ignores certificate
        /// validity.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty(
            "Authentication",
            "Certificate Thumbprint",
            Group = "Authentication",
            Type = PlugInPropertyType.Text,
            Order = 20,
            Expandable = true,
            PlaceHolderText = "A1B2C3D4E5F6...",
            Description = "The SHA-1 thumbprint of the certificate.",
            HoverInformation = "The SHA-1 hash of the certificate. Use <code>certutil -store My</code> or the Windows Certificate Manager (certmgr.msc) to find the thumbprint.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCertificate")]
        [VisibilityRule("CertificateSource", PlugInRuleOperator.Matches, "Store")]
        [VisibilityRule("CertificateFindBy", PlugInRuleOperator.Matches, "Thumbprint")]
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// Matched as a distinguished name, and more than one match is rejected, so a subject
        /// shared by several certificates cannot be used.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty(
            "Authentication",
            "Certificate Subject",
            Group = "Authentication",
            Type = PlugInPropertyType.Text,
            Order = 21,
            Expandable = true,
            PlaceHolderText = "CN=MyCertificate",
            Description = "The subject distinguished name of the certificate (e.g. CN=MyCert).",
            HoverInformation = "The full subject distinguished name. Use <code>certutil -store My</code> or the Windows Certificate Manager (certmgr.msc) to find the subject.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "ClientCertificate")]
        [VisibilityRule("CertificateSource", PlugInRuleOperator.Matches, "Store")]
        [VisibilityRule("CertificateFindBy", PlugInRuleOperator.Matches, "Subject")]
        public string CertificateSubject { get; set; }

        /// <summary>
        /// Drives the text from GetBuildEventDescription and GetBuildStatusDescription. Its
        /// StageEvent and HasStatus tags decide whether the Stage and Build Status fields are
        /// shown.
        /// </summary>
        [DataMember(Order = 30)]
        [PlugInProperty(
            "When To Run",
            "Build Event",
            Group = "Options",
            Type = PlugInPropertyType.NameValue,
            UseSmallInputBox = true,
            Order = 30,
            Default = "0",
            ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType))]
        public override BuildEventType BuildEvent { get; set; }

        /// <summary>
        /// Guid.Empty stands for all stages in GetBuildEventDescription.
        /// </summary>
        [DataMember(Order = 31)]
        [PlugInProperty(
            "When To Run",
            "Stage",
            Group = "Options",
            Type = PlugInPropertyType.NameValue,
            UseSmallInputBox = true,
            Order = 31,
            IsRequired = true,
            ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType),
            ValueOptionsGetterBlankSelectionText = "(all stages)")]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.Has, "StageEvent", UseTag = true)]
        public override Guid StageDefinitionId { get; set; }

        /// <summary>
        /// Only described when BuildEvent.HasStatus is set. Otherwise the description is "Any build
        /// status".
        /// </summary>
        [DataMember(Order = 32)]
        [PlugInProperty(
            "When To Run",
            "Build Status",
            Group = "Options",
            Default = "Any",
            UseSmallInputBox = true,
            Order = 32,
            Type = PlugInPropertyType.NameValue,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.Has, "HasStatus", UseTag = true)]
        public override BuildEventStatusType BuildStatus { get; set; }

        /// <summary>
        /// Read on every error path in Execute. When false, errors are still logged but the result
        /// is Successful, so the build carries on without the variable being set.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty(
            "Behaviour",
            "Fail build on error",
            "Options",
            Group = "Options",
            Type = PlugInPropertyType.Boolean,
            Order = 40,
            Default = "True")]
        public override bool FailBuildOnError { get; set; }

        [DataMember(Order = 41)]
        [PlugInProperty(
               "Behaviour",
               "Log messages",
            "Options",
            Group = "Options",
            Order = 41,
            Type = PlugInPropertyType.Boolean,
            Default = "True")]
        public override bool LogBuildMessages { get; set; }

        [DataMember(Order = 42)]
        [PlugInProperty(
            "Behaviour",
            "Wait for result",
            "Options",
            Group = "Options",
            Type = PlugInPropertyType.Boolean,
            Order = 42,
            Default = "True")]
        public override bool WaitForResult { get; set; }

        #endregion

        #region Encryption

        /// <summary>
        /// Opts this plug-in into the encryption system by returning
        /// the encrypted property values.  Properties whose values
        /// should be protected must be returned here, verbatim, in
        /// encrypted form (entire value encrypted as a unit).
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            // Names are matched case-insensitively. The value is returned exactly as stored,
            // already in ciphertext, because SetProtectedPropertyValue encrypts it on assignment.
            if (propertyName.Equals(nameof(ClientSecret), StringComparison.OrdinalIgnoreCase))
            {
                value = ClientSecret;
                return true;
            }
            else if (propertyName.Equals(nameof(CertificatePassword), StringComparison.OrdinalIgnoreCase))
            {
                value = CertificatePassword;
                return true;
            }

            // Every other property name is handled by the base class.
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Sets a plug-in's property value, encrypting it if
        /// necessary.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            // Encrypts here, at assignment, so both secret properties hold ciphertext from then
            // on. Their readers in CreateCredential and LoadCertificate decrypt them before use.
            if (propertyName.Equals(nameof(ClientSecret), StringComparison.OrdinalIgnoreCase))
            {
                ClientSecret = value.Encrypt();
                return true;
            }
            else if (propertyName.Equals(nameof(CertificatePassword), StringComparison.OrdinalIgnoreCase))
            {
                CertificatePassword = value.Encrypt();
                return true;
            }

            // The base class handles any other property name.
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        #endregion

        #region Validate

        /// <summary>
        /// Checks are ordered, and the first failure throws, so one call reports at most one
        /// problem. Only raw values are checked; blanks that come from expansion are caught later
        /// in CreateCredential and LoadCertificate. DefaultAzureCredential needs no checks here.
        /// </summary>
        public override void Validate(IBuildEventHandlerExecutionContext ctx)
        {
            if (string.IsNullOrWhiteSpace(VaultUrl))
                throw new ValidationException("The Vault URL is required.");

            // An expression is accepted without a URL check because its value is known only for a
            // build. It is rejected only when IsExpression reports an error message.
            if (VaultUrl.IsExpression(out string vaultExpressionError))
            {
                if (!string.IsNullOrEmpty(vaultExpressionError))
                    throw new ValidationException($"The Vault URL {vaultExpressionError}");
            }
            else
            {
                // The text is trimmed before parsing. A relative value such as "myvault" fails
                // because it is not an absolute URI.
                if (!Uri.TryCreate(VaultUrl.Trim(), UriKind.Absolute, out _))
                    throw new ValidationException("The Vault URL is invalid. It must be an absolute URL (e.g. https://myvault.vault.azure.net/).");
            }

            if (string.IsNullOrWhiteSpace(SecretName))
                throw new ValidationException("The Secret Name is required.");

            if (string.IsNullOrWhiteSpace(VariableName))
                throw new ValidationException("A Variable Name must be selected.");

            if (AuthenticationType == AzureKeyVaultAuthenticationType.ClientCredentials)
            {
                if (string.IsNullOrWhiteSpace(TenantId))
                    throw new ValidationException("The Tenant ID is required for Client Credentials authentication.");

                if (string.IsNullOrWhiteSpace(ClientId))
                    throw new ValidationException("The Client ID is required for Client Credentials authentication.");

                // Tests the stored value, which is ciphertext once set, so only an unset secret
                // fails here.
                if (string.IsNullOrWhiteSpace(ClientSecret))
                    throw new ValidationException("The Client Secret is required for Client Credentials authentication.");
            }
            else if (AuthenticationType == AzureKeyVaultAuthenticationType.ClientCertificate)
            {
                if (string.IsNullOrWhiteSpace(TenantId))
                    throw new ValidationException("The Tenant ID is required for Client Certificate authentication.");

                if (string.IsNullOrWhiteSpace(ClientId))
                    throw new ValidationException("The Client ID is required for Client Certificate authentication.");

                // Each source needs its own fields. The store branch needs the thumbprint or
                // subject that matches CertificateFindBy, and any other find type passes with no
                // field check.
                if (CertificateSource == AzureKeyVaultCertificateSource.File)
                {
                    if (string.IsNullOrWhiteSpace(CertificatePath))
                        throw new ValidationException("The Certificate Path is required when using a certificate file.");
                }
                else
                {
                    if (CertificateFindBy == CertificateFindType.Thumbprint && string.IsNullOrWhiteSpace(CertificateThumbprint))
                        throw new ValidationException("The Certificate Thumbprint is required when finding by thumbprint.");

                    if (CertificateFindBy == CertificateFindType.Subject && string.IsNullOrWhiteSpace(CertificateSubject))
                        throw new ValidationException("The Certificate Subject is required when finding by subject.");
                }
            }
        }

        #endregion

        #region Execute

        /// <summary>
        /// Expands the settings for this build, builds a credential, reads the secret and writes it
        /// into VariableName. Each exception is turned into a Result: request errors log the HTTP
        /// status, a canceled token gives Canceled, and anything else, including
        /// ValidationException from expansion or certificate loading, logs its message.
        /// </summary>
        public override Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            try
            {
                // The build id ties every expression expansion to this build's variables.
                int buildId = buildEventArgs.BuildId;
                var buildManager = context.BuildManager;

                // Expand expressions in URL and secret name
                string vaultUrl = ExpandExpression(buildManager, buildId, VaultUrl, "Vault URL");
                // A QueryException during expansion becomes a ValidationException naming the
                // property. The general catch below logs it.
                string secretName = ExpandExpression(buildManager, buildId, SecretName, "Secret Name");
                // A blank version is turned into null before expansion, so the unversioned
                // overload is used. If a non-blank expression expands to an empty string, the
                // null-or-empty test below also falls back to the current version.
                string secretVersion = string.IsNullOrWhiteSpace(SecretVersion) ? null : ExpandExpression(buildManager, buildId, SecretVersion, "Secret Version");

                // Stop requests are checked between each slow step: expansion, credential creation
                // (which may read files or the certificate store) and the vault call. A stop then
                // returns Canceled rather than Failed and never touches the build variable.
                if (context.IsStopRequested) return Result.Canceled;

                // Build credential
                var credential = CreateCredential(buildManager, buildId);

                // After this check, new Uri on the expanded URL throws UriFormatException if the
                // expansion is not a valid URI, and the general catch handles it.
                if (context.IsStopRequested) return Result.Canceled;

                // Connect to Key Vault
                var secretClient = new SecretClient(new Uri(vaultUrl), credential);

                // The log line names the secret and vault but never the value.
                context.SendLogMessage(new Message(MessageStatusType.Information,
                    $"Retrieving secret '{secretName}' from Key Vault '{vaultUrl}'...", true));

                // For example, a version of "abc" asks for that exact version, while null asks for
                // the current one. The context's cancellation token is passed so a stop can end
                // the request.
                Response<KeyVaultSecret> secretResponse = string.IsNullOrEmpty(secretVersion)
                    ? secretClient.GetSecret(secretName, cancellationToken: context.CancellationToken)
                    : secretClient.GetSecret(secretName, secretVersion, context.CancellationToken);

                // The first Value is the KeyVaultSecret returned in the response, and the second
                // is its secret text.
                string secretValue = secretResponse.Value.Value;

                if (context.IsStopRequested) return Result.Canceled;

                // Set the build variable
                if (!context.SetBuildVariableValue(VariableName, secretValue, out bool hidden))
                {
                    // A false return means the variable was not set, and the message suggests it
                    // is missing or is an expression variable.
                    context.SendLogMessage(new Message(MessageStatusType.Failed,
                        $"Failed to set build variable '{VariableName}'. Ensure the variable exists and is not an expression variable.", true));
                    // Every failure path applies the same rule: with FailBuildOnError off, an
                    // error is logged but the handler still reports Successful.
                    return FailBuildOnError ? Result.Failed : Result.Successful;
                }

                // SetBuildVariableValue reports through hidden whether the variable masks its
                // value. Either way the log shows a placeholder and never the secret.
                string secretMessage = hidden ? "**********" : "(value set)";
                context.SendLogMessage(new Message(MessageStatusType.Information,
                    $"Variable '{VariableName}' was set to secret value {secretMessage}", true));

                return Result.Successful;
            }
            catch (RequestFailedException ex)
            {
                // Full details go only to the debug log. The build log shows ex.Status, the HTTP
                // status code of the failed response, and the message.
                Log.Write.Debug("Azure Key Vault", "Request failed: " + ex.ToDetailedString());
                context.SendLogMessage(new Message(MessageStatusType.Failed,
                    $"Azure Key Vault request failed (HTTP {ex.Status}): {ex.Message}", true));
                return FailBuildOnError ? Result.Failed : Result.Successful;
            }
            catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
            {
                // A stop that ends the request itself is a stop too.
                return Result.Canceled;
            }
            catch (Exception ex)
            {
                // Catches everything not handled above, including an OperationCanceledException
                // raised while the token is not canceled.
                Log.Write.Debug("Azure Key Vault", "Error: " + ex.ToDetailedString());
                context.SendLogMessage(new Message(MessageStatusType.Failed, ex.Message, true));
                return FailBuildOnError ? Result.Failed : Result.Successful;
            }
        }

        #endregion

        #region Credential Helpers

        /// <summary>
        /// Converts a QueryException into a ValidationException that names the setting, for example
        /// "Failed to expand expression for Tenant ID: ...", so the failure message in Execute
        /// points to the bad field.
        /// </summary>
        private static string ExpandExpression(Continua.Modules.Builds.API.EventHandlers.IBuildEventBuildManager buildManager,
            int buildId, string expression, string propertyName)
        {
            try
            {
                return buildManager.ExpandQueryExpressionForBuild(buildId, expression, true);
            }
            catch (QueryException ex)
            {
                throw new ValidationException($"Failed to expand expression for {propertyName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Each explicit branch re-checks values after expansion, because Validate saw only the raw
        /// text. A variable that expands to blank stops here with a message naming the field.
        /// </summary>
        private TokenCredential CreateCredential(Continua.Modules.Builds.API.EventHandlers.IBuildEventBuildManager buildManager, int buildId)
        {
            if (AuthenticationType == AzureKeyVaultAuthenticationType.ClientCredentials)
            {
                string tenantId = ExpandExpression(buildManager, buildId, TenantId, "Tenant ID");
                string clientId = ExpandExpression(buildManager, buildId, ClientId, "Client ID");
                // Decrypts before expanding, because the property holds ciphertext.
                string clientSecret = ExpandExpression(buildManager, buildId, ClientSecret.Decrypt(), "Client Secret");

                if (string.IsNullOrWhiteSpace(tenantId)) throw new ValidationException("Tenant ID is empty after variable expansion.");
                if (string.IsNullOrWhiteSpace(clientId)) throw new ValidationException("Client ID is empty after variable expansion.");
                if (string.IsNullOrWhiteSpace(clientSecret)) throw new ValidationException("Client Secret is empty after variable expansion.");

                return new ClientSecretCredential(tenantId, clientId, clientSecret);
            }
            else if (AuthenticationType == AzureKeyVaultAuthenticationType.ClientCertificate)
            {
                string tenantId = ExpandExpression(buildManager, buildId, TenantId, "Tenant ID");
                string clientId = ExpandExpression(buildManager, buildId, ClientId, "Client ID");

                if (string.IsNullOrWhiteSpace(tenantId)) throw new ValidationException("Tenant ID is empty after variable expansion.");
                if (string.IsNullOrWhiteSpace(clientId)) throw new ValidationException("Client ID is empty after variable expansion.");

                // The ids are checked before the certificate is loaded, so a blank id fails
                // without touching the file system or the certificate store.
                var cert = LoadCertificate(buildManager, buildId);
                return new ClientCertificateCredential(tenantId, clientId, cert);
            }
            else // DefaultAzureCredential
            {
                // IMPORTANT:
                // DefaultAzureCredential will:
                // - Use Managed Identity if running in Azure (App Service / Function / Container)
                // - Use environment variables:
                //      AZURE_TENANT_ID
                //      AZURE_CLIENT_ID
                //      AZURE_CLIENT_SECRET
                // - Fall back to Azure CLI / Azure PowerShell / VS login
                // - Will NOT prompt interactively
                // 
                // On the Continua CI server you must set these env variables as SYSTEM level env variables before
                // running the server (i.e. before startService)!!
                return new DefaultAzureCredential(new DefaultAzureCredentialOptions
                {
                    ExcludeInteractiveBrowserCredential = true
                });
            }
        }

        /// <summary>
        /// Returns one X509Certificate2 either from a file or from a Windows certificate store.
        /// Each failure surfaces as a ValidationException that names the path, search value or
        /// store.
        /// </summary>
        private X509Certificate2 LoadCertificate(Continua.Modules.Builds.API.EventHandlers.IBuildEventBuildManager buildManager, int buildId)
        {
            if (CertificateSource == AzureKeyVaultCertificateSource.File)
            {
                string certPath = ExpandExpression(buildManager, buildId, CertificatePath, "Certificate Path");

                if (string.IsNullOrWhiteSpace(certPath))
                    throw new ValidationException("Certificate Path is empty after variable expansion.");

                // File.Exists also returns false when the path cannot be checked, so this message
                // can appear for an access problem as well as a missing file.
                if (!File.Exists(certPath))
                    throw new ValidationException($"Certificate file not found: '{certPath}'.");

                try
                {
                    // The blank test runs on the stored ciphertext. Only when it is set is the
                    // password decrypted and expanded, and the file is otherwise opened without a
                    // password.
                    if (!string.IsNullOrWhiteSpace(CertificatePassword))
                    {
                        string password = ExpandExpression(buildManager, buildId, CertificatePassword.Decrypt(), "Certificate Password");
                        return new X509Certificate2(certPath, password);
                    }

                    return new X509Certificate2(certPath);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // Load errors such as a wrong password or an unreadable format become a
                    // ValidationException that includes the path.
                    throw new ValidationException($"Failed to load certificate from '{certPath}': {ex.Message}");
                }
            }
            else // Store
            {
                // Only LocalMachine is mapped explicitly, and every other value opens the current
                // user's store.
                var location = CertStoreLocation == CertificateStoreLocation.LocalMachine
                    ? StoreLocation.LocalMachine
                    : StoreLocation.CurrentUser;

                // The conversion goes by name, so CertStoreName My becomes StoreName.My.
                if (!Enum.TryParse<StoreName>(CertStoreName.ToString(), out var storeName))
                    throw new ValidationException($"Invalid certificate store name: {CertStoreName}");

                string findValue;
                X509FindType findType;
                string findDescription;

                // Subject searches by distinguished name, and any other find type searches by
                // thumbprint.
                if (CertificateFindBy == CertificateFindType.Subject)
                {
                    findValue = ExpandExpression(buildManager, buildId, CertificateSubject, "Certificate Subject");
                    if (string.IsNullOrWhiteSpace(findValue))
                        throw new ValidationException("Certificate Subject is empty after variable expansion.");

                    findType = X509FindType.FindBySubjectDistinguishedName;
                    findDescription = $"subject '{findValue}'";
                }
                else
                {
                    findValue = ExpandExpression(buildManager, buildId, CertificateThumbprint, "Certificate Thumbprint");
                    if (string.IsNullOrWhiteSpace(findValue))
                        throw new ValidationException("Certificate Thumbprint is empty after variable expansion.");

                    // Normalize thumbprint
                    findValue = findValue.Trim();

                    // Only leading and trailing whitespace is removed; characters inside the
                    // thumbprint are passed as entered.
                    findType = X509FindType.FindByThumbprint;
                    findDescription = $"thumbprint '{findValue}'";
                }

                try
                {
                    // The store is opened read-only and disposed when the try block exits. The
                    // returned certificate comes from the search result, not from the store
                    // object.
                    using var store = new X509Store(storeName, location);
                    store.Open(OpenFlags.ReadOnly);

                    // validOnly false also matches expired or untrusted certificates, so a
                    // certificate's validity is left to Azure to check.
                    var found = store.Certificates.Find(findType, findValue, validOnly: false);

                    // Exactly one match is required. The ValidationExceptions thrown here are not
                    // CryptographicExceptions, so they pass the catch below unchanged.
                    if (found.Count == 0)
                        throw new ValidationException(
                            $"Certificate with {findDescription} was not found in the {CertStoreLocation}/{CertStoreName} certificate store.");

                    if (found.Count > 1)
                        throw new ValidationException(
                            $"Multiple certificates ({found.Count}) found with {findDescription} in the {CertStoreLocation}/{CertStoreName} " +
                            $"certificate store. Use a thumbprint to select a specific certificate.");

                    return found[0];
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    // Only CryptographicException is translated, for example when the store cannot
                    // be opened, and the message names the location and store.
                    throw new ValidationException($"Failed to open the {CertStoreLocation}/{CertStoreName} certificate store: {ex.Message}");
                }
            }
        }

        #endregion
    }
}
