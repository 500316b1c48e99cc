/*
 * Retrieves one key from a HashiCorp Vault KV v2 secret during a build and writes its value into a
 * secure build variable. The serialized properties hold the Vault address, the secret location,
 * the credentials and the When To Run and Behaviour options, and their attributes drive the editor
 * form. Validate checks the stored values. Execute then expands each expression for the build,
 * resolves namespace, mount and path either from separate fields or from ParseFullApiPath, and
 * builds the auth method in CreateAuthMethod. It reads the secret through VaultSharp and sets the
 * variable, and every failure is logged and mapped to a result through FailBuildOnError.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.API.EventHandlers.GetterTypes;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.HashiCorpVault;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using System;
using System.Linq;
using System.Runtime.Serialization;
using VaultSharp;
using VaultSharp.Core;
using VaultSharp.V1.AuthMethods;
using VaultSharp.V1.AuthMethods.AppRole;
using VaultSharp.V1.AuthMethods.Token;
using VaultSharp.V1.AuthMethods.UserPass;
using VaultSharp.V1.AuthMethods.LDAP;
using VaultSharp.V1.Commons;

namespace Continua.Modules.Builds.EventHandlers.PlugIns {
    [Serializable]
    [PlugIn("Secrets", "Get HashiCorp Vault Secret", HelpUrlKey = "HashiCorpVaultBuildEventHandlerPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.EventHandlers.Resources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInCategoryDescription("When To Run", "Configure when this event handler will run during the build.")]
    [PlugInCategoryDescription("Behaviour", "Configure options for this event handler.")]
    public class GetHashiCorpVaultSecretBuildEventHandlerPlugIn : SelectableBuildEventHandlerPlugIn {
        /// <summary>
        /// Defaults a new handler to run when the build is created, for any status, with Token
        /// authentication against the conventional "secret" mount, matching the Default values
        /// declared on those properties.
        /// </summary>
        public GetHashiCorpVaultSecretBuildEventHandlerPlugIn() {
            BuildEvent = BuildEventType.OnBuildCreated;
            BuildStatus = BuildEventStatusType.Any;
            AuthenticationType = HashiCorpVaultAuthenticationType.Token;
            MountPoint = "secret";
        }

        #region Properties

        #region Vault

        /// <summary>
        /// Required, and may be an expression; Validate only parses it as an absolute URI when it
        /// is not an expression, and Execute expands it before building the client.
        /// </summary>
        [PlugInProperty("Vault", "Vault URL", Type = PlugInPropertyType.Text, Order = 1, Expandable = true,
            Description = "The URL of the HashiCorp Vault server.",
            PlaceHolderText = "https://vault.example.com:8200",
            HoverInformation = "The address of your Vault server including port. Found in your Vault configuration or by running <code>vault status</code>.",
            Validation = PluginValidationType.Required)]
        [DataMember(Order = 1)]
        public string VaultUrl { get; set; }

        /// <summary>
        /// Switches between the two ways of locating the secret; the VisibilityRule attributes
        /// below show FullApiPath when this is true and Namespace, MountPoint and SecretPath when
        /// it is not, and Execute reads only the matching set.
        /// </summary>
        [PlugInProperty("Vault", "Use full API path", Type = PlugInPropertyType.Boolean, Order = 2, Default = "False",
            Description = "Check to enter the full Vault KV v2 API path instead of individual Namespace, Mount Point and Secret Path fields.")]
        [DataMember(Order = 2)]
        public bool UseFullApiPath { get; set; }

        /// <summary>
        /// Parsed at run time by ParseFullApiPath after expansion, e.g.
        /// "/v1/admin/secret/data/myapp" gives namespace "admin", mount "secret" and path "myapp".
        /// </summary>
        [PlugInProperty("Vault", "Full API Path", Type = PlugInPropertyType.Text, Order = 3, Expandable = true,
            Description = "The full KV v2 API path. Format: /v1/[namespace/]mount/data/path",
            HoverInformation = "The full HTTP API path for a KV v2 secret. Copy from the Vault UI by selecting a secret and looking at the API path, or construct from the CLI: <code>/v1/[namespace/]mount/data/path</code>.<br/><br/>Examples:<br/><code>/v1/secret/data/myapp</code> (no namespace)<br/><code>/v1/admin/secret/data/myapp</code> (namespace: admin)",
            PlaceHolderText = "/v1/admin/secret/data/sample-secret")]
        [VisibilityRule("UseFullApiPath", PlugInRuleOperator.Matches, "true")]
        [DataMember(Order = 3)]
        public string FullApiPath { get; set; }

        /// <summary>
        /// Blank means no namespace: Execute passes null and never sets the client namespace.
        /// </summary>
        [PlugInProperty("Vault", "Namespace", Type = PlugInPropertyType.Text, Order = 4, Expandable = true,
            Description = "The Vault namespace (for Vault Enterprise). Leave blank if not using namespaces.",
            PlaceHolderText = "admin",
            HoverInformation = "Vault Enterprise feature. Found in the Vault UI namespace selector or via <code>vault namespace list</code>. For nested namespaces use <code>parent/child</code> format.")]
        [VisibilityRule("UseFullApiPath", PlugInRuleOperator.NotEquals, "true")]
        [DataMember(Order = 4)]
        public string Namespace { get; set; }

        /// <summary>
        /// When blank at run time Execute falls back to "secret" without expanding anything.
        /// </summary>
        [PlugInProperty("Vault", "Mount Point", Type = PlugInPropertyType.Text, Order = 5, Expandable = true,
            Description = "The mount point of the KV v2 secrets engine. Default is 'secret'.",
            Default = "secret",
            PlaceHolderText = "secret",
            HoverInformation = "The path where the KV v2 secrets engine is mounted. Default is <code>secret</code>. List mounts with <code>vault secrets list</code>.")]
        [VisibilityRule("UseFullApiPath", PlugInRuleOperator.NotEquals, "true")]
        [DataMember(Order = 5)]
        public string MountPoint { get; set; }

        /// <summary>
        /// Relative to the mount point; required by Validate only when UseFullApiPath is off.
        /// </summary>
        [PlugInProperty("Vault", "Secret Path", Type = PlugInPropertyType.Text, Order = 6, Expandable = true,
            Description = "Path to the secret within the KV v2 secrets engine.",
            PlaceHolderText = "myapp/config",
            HoverInformation = "The path to the secret within the secrets engine, not including the mount point. View available secrets with <code>vault kv list {mount}</code>.")]
        [VisibilityRule("UseFullApiPath", PlugInRuleOperator.NotEquals, "true")]
        [DataMember(Order = 6)]
        public string SecretPath { get; set; }

        /// <summary>
        /// Expanded before lookup; the lookup in Execute fails with the list of available keys when
        /// this key is absent.
        /// </summary>
        [PlugInProperty("Vault", "Secret Key", Type = PlugInPropertyType.Text, Order = 7, Expandable = true,
            Description = "The key within the secret's key-value data to retrieve.",
            PlaceHolderText = "password",
            HoverInformation = "Vault KV secrets store multiple key-value pairs per path. This is the specific key to retrieve. View available keys with <code>vault kv get {mount}/{path}</code>.",
            Validation = PluginValidationType.Required)]
        [DataMember(Order = 7)]
        public string SecretKey { get; set; }

        /// <summary>
        /// Not expanded; passed as-is to SetBuildVariableValue, and the option list is filtered to
        /// variables tagged "Secure".
        /// </summary>
        [PlugInProperty("Variable", "Secure Variable Name", Type = PlugInPropertyType.NameValue, Order = 8,
            Description = "Select the secure build variable to set with the retrieved secret value. Only variables with Password type or Mask Value enabled are listed.",
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterTagFilter = "Secure",
            ValueOptionsGetterBlankSelectionText = "Select a secure build variable",
            IsRequired = true,
            UseSmallInputBox = true)]
        [DataMember(Order = 8)]
        public string VariableName { get; set; }

        #endregion Vault

        #region Authentication

        /// <summary>
        /// Selects which credential fields are shown, which ones Validate requires and which
        /// VaultSharp auth method CreateAuthMethod builds.
        /// </summary>
        [PlugInProperty("Authentication", "Authentication Type", Group = "Authentication", Default = "Token", UseSmallInputBox = true, Order = 10, Type = PlugInPropertyType.NameValue, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Select the method used to authenticate with HashiCorp Vault.",
            HoverInformation = "<strong>Token</strong> — Authenticates with a Vault token.<br/><br/><strong>AppRole</strong> — Authenticates with Role ID and Secret ID. Recommended for automated systems and CI/CD pipelines.<br/><br/><strong>Username and Password</strong> — Authenticates with the Vault <code>userpass</code> backend.<br/><br/><strong>LDAP</strong> — Authenticates with LDAP or Active Directory credentials via Vault's LDAP backend.")]
        [DataMember(Order = 10)]
        public HashiCorpVaultAuthenticationType AuthenticationType { get; set; }

        /// <summary>
        /// Stored encrypted by SetProtectedPropertyValue and decrypted in CreateAuthMethod before
        /// expansion, so the decrypted text may itself contain an expression.
        /// </summary>
        [PlugInProperty("Authentication", "Token", Group = "Authentication", Type = PlugInPropertyType.Password, Order = 11, Expandable = true,
            Description = "The Vault authentication token.",
            PlaceHolderText = "hvs.CAESIJx...",
            HoverInformation = "A Vault authentication token. Generate with <code>vault token create</code> or use the root token for testing. Tokens start with <code>hvs.</code> in newer Vault versions.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "Token")]
        [DataMember(Order = 11)]
        public string Token { get; set; }

        /// <summary>
        /// Stored as entered (not encrypted) and expanded at run time.
        /// </summary>
        [PlugInProperty("Authentication", "Role ID", Group = "Authentication", Type = PlugInPropertyType.Text, Order = 12, Expandable = true,
            Description = "The AppRole Role ID.",
            PlaceHolderText = "db02de05-fa39-4855-059b-67221c5c2f63",
            HoverInformation = "The AppRole Role ID. Retrieve with <code>vault read auth/approle/role/{role-name}/role-id</code>.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "AppRole")]
        [DataMember(Order = 12)]
        public string RoleId { get; set; }

        /// <summary>
        /// One of the three password-type fields kept encrypted through SetProtectedPropertyValue.
        /// </summary>
        [PlugInProperty("Authentication", "Secret ID", Group = "Authentication", Type = PlugInPropertyType.Password, Order = 13, Expandable = true,
            Description = "The AppRole Secret ID.",
            PlaceHolderText = "6a174c20-f6de-a53c-74d2-6018fcceff64",
            HoverInformation = "The AppRole Secret ID. Generate with <code>vault write -f auth/approle/role/{role-name}/secret-id</code>. Secret IDs can be configured to expire.")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "AppRole")]
        [DataMember(Order = 13)]
        public string AppRoleSecretId { get; set; }

        /// <summary>
        /// Shared by the UserPass and LDAP methods; the rule value lists both enum names.
        /// </summary>
        [PlugInProperty("Authentication", "Username", Group = "Authentication", Type = PlugInPropertyType.Text, Order = 14, IsUserNameField = true, Expandable = true, PlaceHolderText = "vaultuser")]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "UserPass,LDAP")]
        [DataMember(Order = 14)]
        public string Username { get; set; }

        /// <summary>
        /// Shared by UserPass and LDAP and stored encrypted like Token and AppRoleSecretId.
        /// </summary>
        [PlugInProperty("Authentication", "Password", Group = "Authentication", Type = PlugInPropertyType.Password, Order = 15, HasAssociatedUserNameField = true, Expandable = true)]
        [VisibilityRule("AuthenticationType", PlugInRuleOperator.Matches, "UserPass,LDAP")]
        [DataMember(Order = 15)]
        public string Password { get; set; }

        #endregion Authentication

        #region When To Run

        [PlugInProperty("When To Run", "Build Event", Group = "Options", Type = PlugInPropertyType.NameValue, Default = "0", UseSmallInputBox = true, Order = 30, ValueOptionsGetterType = typeof(BuildEventsPropertyValueOptionsGetterType))]
        [DataMember(Order = 30)]
        public override BuildEventType BuildEvent { get; set; }

        /// <summary>
        /// Only shown for events tagged as stage events; Guid.Empty means all stages, which
        /// GetBuildEventDescription reports as "for all stages".
        /// </summary>
        [PlugInProperty("When To Run", "Stage", Group = "Options", Type = PlugInPropertyType.NameValue, UseSmallInputBox = true, Order = 31, ValueOptionsGetterType = typeof(StagePropertyValueOptionsGetterType), ValueOptionsGetterBlankSelectionText = "(all stages)", IsRequired = true)]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.Has, "StageEvent", UseTag = true)]
        [DataMember(Order = 31)]
        public override Guid StageDefinitionId { get; set; }

        /// <summary>
        /// Only shown for events tagged HasStatus; for other events GetBuildStatusDescription
        /// reports any status whatever this holds.
        /// </summary>
        [PlugInProperty("When To Run", "Build Status", Group ="Options", Type = PlugInPropertyType.NameValue, Default = "Any", UseSmallInputBox = true, Order = 32, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("BuildEvent", PlugInRuleOperator.Has, "HasStatus", UseTag = true)]
        [DataMember(Order = 32)]
        public override BuildEventStatusType BuildStatus { get; set; }

        #endregion When to run

        #region Behaviour

        /// <summary>
        /// Decides the outcome of every error path in Execute: Failed when true, Successful when
        /// false.
        /// </summary>
        [PlugInProperty("Behaviour", "Fail build on error", "Options", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True", Order = 40)]
        [DataMember(Order = 40)]
        public override bool FailBuildOnError { get; set; }

        [PlugInProperty("Behaviour", "Log messages", "Options", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True", Order = 41)]
        [DataMember(Order = 41)]
        public override bool LogBuildMessages { get; set; }

        [PlugInProperty("Behaviour", "Wait for result", "Options", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True", Order = 42)]
        [DataMember(Order = 42)]
        public override bool WaitForResult { get; set; }

        #endregion Behaviour

        #endregion Properties

        /// <summary>
        /// Returns the stored text of the three secret fields, which is the encrypted form written
        /// by SetProtectedPropertyValue; names match case-insensitively and anything else goes to
        /// the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value) {
            if (propertyName.Equals(nameof(Token), StringComparison.OrdinalIgnoreCase)) {
                value = Token;
                return true;
            }
            if (propertyName.Equals(nameof(AppRoleSecretId), StringComparison.OrdinalIgnoreCase)) {
                value = AppRoleSecretId;
                return true;
            }
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase)) {
                value = Password;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Encrypts incoming values for Token, AppRoleSecretId and Password before storing them,
        /// which is why CreateAuthMethod calls Decrypt on exactly these three; other names are left
        /// to the base class.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value) {
            if (propertyName.Equals(nameof(Token), StringComparison.OrdinalIgnoreCase)) {
                Token = value.Encrypt();
                return true;
            }
            if (propertyName.Equals(nameof(AppRoleSecretId), StringComparison.OrdinalIgnoreCase)) {
                AppRoleSecretId = value.Encrypt();
                return true;
            }
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase)) {
                Password = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        #region Overrides

        /// <summary>
        /// Builds the summary line from SecretPath, SecretKey and VariableName, showing "(not set)"
        /// for any that is null.
        /// </summary>
        public override string GetDescription(IBuildEventHandlerDescriptionContext context) {
            string path = SecretPath ?? "(not set)";
            string key = SecretKey ?? "(not set)";
            string variable = VariableName ?? "(not set)";
            return $"Retrieves key '{key}' from secret '{path}' in HashiCorp Vault and sets variable '{variable}'";
        }

        /// <summary>
        /// Produces "Handles event 'X' for all stages" by default; a chosen stage on a stage event
        /// names it (or falls back to all stages if the name lookup is blank), while a chosen stage
        /// on a non-stage event leaves the suffix empty, e.g. "Handles event 'X' ".
        /// </summary>
        public override string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context) {
            string stageDescription = "for all stages";
            if (StageDefinitionId != Guid.Empty) {
                string stageName = context.GetStageName(StageDefinitionId);
                if (BuildEvent.IsStageEvent) {
                    stageDescription = !string.IsNullOrWhiteSpace(stageName)
                        ? $"for stage '{stageName}'"
                        : "for all stages";
                }
                else {
                    stageDescription = string.Empty;
                }
            }
            return $"Handles event '{BuildEvent.DisplayName}' {stageDescription}";
        }

        /// <summary>
        /// Events without a status always read "Any build status"; otherwise BuildStatus picks the
        /// wording, and any value other than Any, Success or Failed falls back to the success
        /// wording.
        /// </summary>
        public override string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context) {
            if (!BuildEvent.HasStatus) {
                return "Any build status";
            }
            return BuildStatus switch {
                BuildEventStatusType.Any => "Any build status",
                BuildEventStatusType.Success => "Runs when build status indicates success",
                BuildEventStatusType.Failed => "Runs when build status indicates failure",
                _ => "Runs when build status indicates success",
            };
        }

        /// <summary>
        /// Checks configuration before execution and throws ValidationException on the first
        /// problem found, in the order URL, path, key, variable, then credentials. Expression
        /// values that cannot be judged until run time are accepted here and rechecked after
        /// expansion in Execute, ParseFullApiPath and CreateAuthMethod.
        /// </summary>
        public override void Validate(IBuildEventHandlerExecutionContext ctx) {
            if (string.IsNullOrWhiteSpace(VaultUrl)) {
                throw new ValidationException("The Vault URL is required.");
            }
            // For an expression, IsExpression reports a syntax problem through its message; an
            // empty message means the expression is accepted without a URI check, since its value
            // is only known after expansion.
            if (VaultUrl.IsExpression(out string urlValidationMessage)) {
                if (!string.IsNullOrEmpty(urlValidationMessage)) {
                    throw new ValidationException($"The Vault URL {urlValidationMessage}");
                }
            }
            else if (!Uri.TryCreate(VaultUrl.Trim(), UriKind.Absolute, out _)) {
                throw new ValidationException("The Vault URL is invalid. It must be an absolute URL (e.g. https://vault.example.com:8200).");
            }
            if (UseFullApiPath) {
                if (string.IsNullOrWhiteSpace(FullApiPath)) {
                    throw new ValidationException("The Full API Path is required when 'Use full API path' is checked.");
                }
                // The "/data/" check is skipped for expressions because ParseFullApiPath repeats
                // it on the expanded text.
                if (!FullApiPath.IsExpression(out _) && !FullApiPath.Contains("/data/")) {
                    throw new ValidationException("The Full API Path must contain '/data/' (e.g. /v1/secret/data/myapp).");
                }
            }
            else {
                if (string.IsNullOrWhiteSpace(SecretPath)) {
                    throw new ValidationException("The Secret Path is required.");
                }
            }
            if (string.IsNullOrWhiteSpace(SecretKey)) {
                throw new ValidationException("The Secret Key is required.");
            }
            if (string.IsNullOrWhiteSpace(VariableName)) {
                throw new ValidationException("A Variable Name must be selected.");
            }
            // Credential checks look at the stored values (the encrypted text for secret fields),
            // so an entry that expands to blank is only caught later in CreateAuthMethod. Enum
            // values not listed here pass without credential checks and reach the default case in
            // CreateAuthMethod.
            switch (AuthenticationType) {
                case HashiCorpVaultAuthenticationType.Token:
                    if (string.IsNullOrWhiteSpace(Token)) {
                        throw new ValidationException("The Token is required for Token authentication.");
                    }
                    break;
                case HashiCorpVaultAuthenticationType.AppRole:
                    if (string.IsNullOrWhiteSpace(RoleId)) {
                        throw new ValidationException("The Role ID is required for AppRole authentication.");
                    }
                    if (string.IsNullOrWhiteSpace(AppRoleSecretId)) {
                        throw new ValidationException("The Secret ID is required for AppRole authentication.");
                    }
                    break;
                case HashiCorpVaultAuthenticationType.UserPass:
                case HashiCorpVaultAuthenticationType.LDAP:
                    if (string.IsNullOrWhiteSpace(Username)) {
                        throw new ValidationException($"The Username is required for {AuthenticationType} authentication.");
                    }
                    if (string.IsNullOrWhiteSpace(Password)) {
                        throw new ValidationException($"The Password is required for {AuthenticationType} authentication.");
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs the retrieval for one build. Expansion happens first for every field, then stop
        /// requests are checked after path resolution, after building credentials and after reading
        /// the secret, so a cancelled build returns Canceled before touching the variable. Every
        /// exception, including ValidationException raised inside, is turned into a log message and
        /// a Failed or Successful result by the catch blocks.
        /// </summary>
        public override Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs) {
            try {
                int buildId = buildEventArgs.BuildId;
                IBuildEventBuildManager buildManager = context.BuildManager;

                string vaultUrl = ExpandExpression(buildManager, buildId, VaultUrl, "Vault URL");
                string secretKey = ExpandExpression(buildManager, buildId, SecretKey, "Secret Key");

                string vaultNamespace;
                string mountPoint;
                string secretPath;

                // Both branches fill the same three locals, so everything after this point is
                // independent of which way the path was entered.
                if (UseFullApiPath) {
                    string expandedFullPath = ExpandExpression(buildManager, buildId, FullApiPath, "Full API Path");
                    ParseFullApiPath(expandedFullPath, out vaultNamespace, out mountPoint, out secretPath);
                } else {
                    // A blank namespace becomes null without expansion; a blank mount point
                    // becomes "secret", so an empty field never reaches VaultSharp as a mount.
                    vaultNamespace = string.IsNullOrWhiteSpace(Namespace) ? null : ExpandExpression(buildManager, buildId, Namespace, "Namespace");
                    mountPoint = string.IsNullOrWhiteSpace(MountPoint) ? "secret" : ExpandExpression(buildManager, buildId, MountPoint, "Mount Point");
                    secretPath = ExpandExpression(buildManager, buildId, SecretPath, "Secret Path");
                }
                if (context.IsStopRequested) {
                    return Result.Canceled;
                }

                // Credential expansion and decryption happen here, after the path is resolved, so
                // a path error is reported before any credential error.
                IAuthMethodInfo authMethod = CreateAuthMethod(buildManager, buildId);
                if (context.IsStopRequested) {
                    return Result.Canceled;
                }

                VaultClientSettings clientSettings = new VaultClientSettings(vaultUrl, authMethod);
                // Namespace is only applied when non-blank, which also covers a namespace
                // expression that expands to whitespace and the null from ParseFullApiPath when
                // there is no namespace segment.
                if (!string.IsNullOrWhiteSpace(vaultNamespace)) {
                    clientSettings.Namespace = vaultNamespace;
                }
                IVaultClient vaultClient = new VaultClient(clientSettings);

                // Logs the location and credentials-free context, e.g. "(mount: secret, namespace:
                // admin)", or just "(mount: secret)" without a namespace; the secret value is
                // never part of this message.
                context.SendLogMessage(new Message(MessageStatusType.Information, $"Retrieving secret '{secretPath}' key '{secretKey}' from Vault '{vaultUrl}' (mount: {mountPoint}{(string.IsNullOrWhiteSpace(vaultNamespace) ? "" : $", namespace: {vaultNamespace}")})...", forceLogMessage: true));

                // Blocking on .Result wraps any failure from the async call in an
                // AggregateException, which is why the catch blocks below unwrap that type.
                Secret<SecretData> secret =
                    vaultClient.V1.Secrets.KeyValue.V2.ReadSecretAsync(secretPath, mountPoint: mountPoint).Result;

                // Null-conditional chain treats a null response, a null Data wrapper and a null
                // key-value dictionary alike as "no data".
                if (secret?.Data?.Data == null) {
                    throw new ValidationException($"Secret at path '{secretPath}' returned no data.");
                }

                // The error lists the key names present (not their values) so a mistyped key can
                // be spotted from the build log.
                if (!secret.Data.Data.TryGetValue(secretKey, out object secretValueObj)) {
                    throw new ValidationException($"Key '{secretKey}' was not found in secret at path '{secretPath}'. Available keys: {string.Join(", ", secret.Data.Data.Keys)}");
                }

                // Values arrive as objects and are converted with ToString; a null value stays
                // null.
                string secretValue = secretValueObj?.ToString();

                if (context.IsStopRequested) {
                    return Result.Canceled;
                }

                // Fails when the variable cannot be set; isSecure reports whether the variable
                // masks its value, which only selects the log text.
                if (!context.SetBuildVariableValue(VariableName, secretValue, out bool isSecure)) {
                    context.SendLogMessage(new Message(MessageStatusType.Failed, $"Failed to set build variable '{VariableName}'. Ensure the variable exists and is not an expression variable.", forceLogMessage: true));
                    // With FailBuildOnError off, the build carries on as Successful even though
                    // the variable was not set.
                    return FailBuildOnError ? Result.Failed : Result.Successful;
                }

                // Neither branch writes the secret; a secure variable is shown as asterisks and
                // any other as "(value set)".
                string logValue = isSecure ? "**********" : "(value set)";
                context.SendLogMessage(new Message(MessageStatusType.Information, $"Variable '{VariableName}' was set to secret value {logValue}", forceLogMessage: true));

                return Result.Successful;
            }
            catch (VaultApiException ex) {
                Log.Write.Debug("HashiCorp Vault", $"API error: {ex.ToDetailedString()}");
                context.SendLogMessage(new Message(MessageStatusType.Failed, $"HashiCorp Vault request failed (HTTP {ex.HttpStatusCode}): {FormatVaultApiError(ex)}", forceLogMessage: true));
                return FailBuildOnError ? Result.Failed : Result.Successful;
            }
            catch (AggregateException ex) when (ex.InnerException is VaultApiException vaultEx) {
                Log.Write.Debug("HashiCorp Vault", $"API error: {vaultEx.ToDetailedString()}");
                context.SendLogMessage(new Message(MessageStatusType.Failed, $"HashiCorp Vault request failed (HTTP {vaultEx.HttpStatusCode}): {FormatVaultApiError(vaultEx)}", forceLogMessage: true));
                return FailBuildOnError ? Result.Failed : Result.Successful;
            }
            catch (AggregateException ex) {
                // Flatten unrolls nested aggregates so the first real cause is reported; if there
                // is none the aggregate itself is used.
                Exception inner = ex.Flatten().InnerExceptions.FirstOrDefault() ?? ex;
                Log.Write.Debug("HashiCorp Vault", $"Error: {inner.ToDetailedString()}");
                context.SendLogMessage(new Message(MessageStatusType.Failed, inner.Message, forceLogMessage: true));
                return FailBuildOnError ? Result.Failed : Result.Successful;
            }
            catch (Exception ex) {
                // Catches ValidationException from expansion, path parsing and credential checks
                // as well as any other error, reporting only its message to the build log.
                Log.Write.Debug("HashiCorp Vault", $"Error: {ex.ToDetailedString()}");
                context.SendLogMessage(new Message(MessageStatusType.Failed, ex.Message, forceLogMessage: true));
                return FailBuildOnError ? Result.Failed : Result.Successful;
            }
        }

        /// <summary>
        /// Joins Vault's own error strings, trimmed, with "; ", e.g. ["permission denied\n", "x"]
        /// gives "permission denied; x"; with no API errors the exception message is used.
        /// </summary>
        private static string FormatVaultApiError(VaultApiException ex) {
            if (ex.ApiErrors != null && ex.ApiErrors.Any()) {
                return string.Join("; ", ex.ApiErrors.Select(e => e.Trim()));
            }
            return ex.Message;
        }

        /// <summary>
        /// Splits a KV v2 API path into namespace, mount and secret path. Trace
        /// "/v1/admin/secret/data/myapp": the prefix strip leaves "admin/secret/data/myapp", the
        /// first "/data/" sits at index 12, so the prefix is "admin/secret" and the secret path
        /// "myapp"; the last prefix segment "secret" becomes the mount and "admin" the namespace.
        /// Nested namespaces keep their slashes, e.g. "a/b/kv/data/x" gives namespace "a/b", mount
        /// "kv".
        /// </summary>
        public static void ParseFullApiPath(string fullPath, out string vaultNamespace, out string mountPoint, out string secretPath) {
            // Strip leading /v1/ or v1/ prefix
            string path = fullPath.Trim();
            // The v1 prefix is optional; a path without it such as "/secret/data/x" still parses
            // because empty segments are dropped when splitting the prefix.
            if (path.StartsWith("/v1/", StringComparison.OrdinalIgnoreCase)) {
                path = path.Substring("/v1/".Length);
            }
            else if (path.StartsWith("v1/", StringComparison.OrdinalIgnoreCase)) {
                path = path.Substring("v1/".Length);
            }

            // Split on /data/ — everything before is the namespace/mount prefix, everything after is the secret path
            int dataIndex = path.IndexOf("/data/", StringComparison.OrdinalIgnoreCase);
            if (dataIndex < 0) {
                throw new ValidationException($"Full API Path '{fullPath}' does not contain '/data/'. Expected format: /v1/[namespace/]mount/data/path");
            }

            string prefix = path.Substring(0, dataIndex);
            secretPath = path.Substring(dataIndex + "/data/".Length);

            if (string.IsNullOrWhiteSpace(secretPath)) {
                throw new ValidationException($"Full API Path '{fullPath}' has no secret path after '/data/'.");
            }

            // The mount point is the last segment of the prefix; everything before it is the namespace
            string[] prefixParts = prefix.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Reached when "/data/" is at the very start, e.g. "/v1//data/x", leaving no segment
            // to use as the mount.
            if (prefixParts.Length == 0) {
                throw new ValidationException($"Full API Path '{fullPath}' has no mount point before '/data/'.");
            }
            mountPoint = prefixParts[prefixParts.Length - 1];
            // A single prefix segment means no namespace, returned as null so Execute leaves the
            // client namespace unset.
            vaultNamespace = prefixParts.Length > 1
                ? string.Join("/", prefixParts.Take(prefixParts.Length - 1))
                : null;
        }

        /// <summary>
        /// Evaluates the text as a query expression for the given build; a QueryException becomes a
        /// ValidationException naming the property, so Execute's catch reports which field failed.
        /// </summary>
        private static string ExpandExpression(IBuildEventBuildManager buildManager, int buildId, string expression, string propertyName) {
            try {
                return buildManager.ExpandQueryExpressionForBuild(buildId, expression, evaluate: true);
            }
            catch (QueryException ex) {
                throw new ValidationException($"Failed to expand expression for {propertyName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the VaultSharp credentials for the selected type. Secret fields are decrypted
        /// first and then expanded, so they may hold expressions; RoleId and Username are stored
        /// plain and only expanded. Each credential that is blank after expansion throws, since
        /// Validate only saw the unexpanded values.
        /// </summary>
        private IAuthMethodInfo CreateAuthMethod(IBuildEventBuildManager buildManager, int buildId) {
            switch (AuthenticationType) {
                case HashiCorpVaultAuthenticationType.Token: {
                    string expandedToken = ExpandExpression(buildManager, buildId, Token.Decrypt(), nameof(Token));
                    if (string.IsNullOrWhiteSpace(expandedToken)) {
                        throw new ValidationException("Token is empty after variable expansion.");
                    }
                    return new TokenAuthMethodInfo(expandedToken);
                }
                case HashiCorpVaultAuthenticationType.AppRole: {
                    // Both values are expanded before either is checked, so an expansion error in
                    // the Secret ID is reported ahead of an empty Role ID.
                    string expandedRoleId = ExpandExpression(buildManager, buildId, RoleId, "Role ID");
                    string expandedSecretId = ExpandExpression(buildManager, buildId, AppRoleSecretId.Decrypt(), "Secret ID");
                    if (string.IsNullOrWhiteSpace(expandedRoleId)) {
                        throw new ValidationException("Role ID is empty after variable expansion.");
                    }
                    if (string.IsNullOrWhiteSpace(expandedSecretId)) {
                        throw new ValidationException("Secret ID is empty after variable expansion.");
                    }
                    return new AppRoleAuthMethodInfo(expandedRoleId, expandedSecretId);
                }
                case HashiCorpVaultAuthenticationType.UserPass: {
                    string expandedUsername = ExpandExpression(buildManager, buildId, Username, nameof(Username));
                    string expandedPassword = ExpandExpression(buildManager, buildId, Password.Decrypt(), nameof(Password));
                    if (string.IsNullOrWhiteSpace(expandedUsername)) {
                        throw new ValidationException("Username is empty after variable expansion.");
                    }
                    if (string.IsNullOrWhiteSpace(expandedPassword)) {
                        throw new ValidationException("Password is empty after variable expansion.");
                    }
                    return new UserPassAuthMethodInfo(expandedUsername, expandedPassword);
                }
                // Same expansion and checks as UserPass; only the auth method type sent to Vault
                // differs.
                case HashiCorpVaultAuthenticationType.LDAP: {
                    string expandedUsername = ExpandExpression(buildManager, buildId, Username, nameof(Username));
                    string expandedPassword = ExpandExpression(buildManager, buildId, Password.Decrypt(), nameof(Password));
                    if (string.IsNullOrWhiteSpace(expandedUsername)) {
                        throw new ValidationException("Username is empty after variable expansion.");
                    }
                    if (string.IsNullOrWhiteSpace(expandedPassword)) {
                        throw new ValidationException("Password is empty after variable expansion.");
                    }
                    return new LDAPAuthMethodInfo(expandedUsername, expandedPassword);
                }
                // Covers enum values that Validate lets through without credential checks.
                default:
                    throw new ValidationException($"Unsupported authentication type: {AuthenticationType}");
            }
        }

        #endregion Overrides
    }
}
