using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Shared.Exceptions;
using EventHandlerHost;
using Xunit;

namespace Continua.Tests
{
    /// <summary>
    /// Starts stubs/AzureKeyVault on free loopback ports with a client certificate made by openssl.
    /// </summary>
    public sealed class AzureKeyVaultStandIn : IDisposable
    {
        private readonly Process _process;

        public AzureKeyVaultStandIn()
        {
            Folder = Directory.CreateTempSubdirectory("continua-akv-").FullName;
            Subject = "CN=continua-client-" + Path.GetFileName(Folder);
            OpenSsl($"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /{Subject} -keyout client.key -out client.crt");
            OpenSsl("pkcs12 -export -in client.crt -inkey client.key -out client.pfx -passout pass:");
            OpenSsl("pkcs12 -export -in client.crt -inkey client.key -out client-pw.pfx -passout pass:pfx-pw");
            File.WriteAllText(Path.Combine(Folder, "akv.json"), @"{ ""TenantId"": ""tenant-1"",
                ""Clients"": { ""app-1"": { ""Secret"": ""app-secret"", ""Certificates"": [ """ + Path.Combine(Folder, "client.crt") + @""" ] } },
                ""Secrets"": { ""db-password"": [ { ""Version"": ""v1"", ""Value"": ""old-value"" }, { ""Version"": ""v2"", ""Value"": ""new-value"" } ] } }");
            var proxyPort = StandInServer.FreePort();
            _process = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Paths.Output("stubs/AzureKeyVault", "AzureKeyVault.dll"), "--port", StandInServer.FreePort().ToString(),
                    "--proxy-port", proxyPort.ToString(), "--certs", Path.Combine(Folder, "certs"), "--data", Path.Combine(Folder, "akv.json") },
                RedirectStandardOutput = true
            });
            _process.StandardOutput.ReadLine();
            Settings = new Dictionary<string, string>
            {
                ["HTTPS_PROXY"] = $"http://127.0.0.1:{proxyPort}",
                ["SSL_CERT_FILE"] = Path.Combine(Folder, "certs", "ca.pem")
            };
        }

        public string Folder { get; }
        public string Subject { get; }
        public Dictionary<string, string> Settings { get; }

        private void OpenSsl(string arguments)
        {
            var startInfo = new ProcessStartInfo("openssl") { WorkingDirectory = Folder, RedirectStandardError = true };
            arguments.Split(' ').ToList().ForEach(startInfo.ArgumentList.Add);
            using var process = Process.Start(startInfo);
            process.StandardError.ReadToEnd();
            process.WaitForExit();
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The Azure Key Vault build event handler, run by the example host against the stand-in, which
    /// it reaches through the settings HTTPS_PROXY and SSL_CERT_FILE; those are read when a process
    /// starts, so the fetching jobs run the host as its users do, as a process.
    /// </summary>
    public class AzureKeyVaultHandlerTests : IClassFixture<AzureKeyVaultStandIn>
    {
        private readonly AzureKeyVaultStandIn _vault;

        public AzureKeyVaultHandlerTests(AzureKeyVaultStandIn vault)
        {
            _vault = vault;
        }

        private static readonly string[] Defaults = { "VaultUrl=https://myvault.vault.azure.net/", "SecretName=db-password", "VariableName=DbPassword", "FailBuildOnError=true", "TenantId=tenant-1", "ClientId=app-1" };

        private (int ExitCode, string Output) RunHost(Dictionary<string, string> settings, params string[] properties)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Paths.Output("examples/EventHandlerHost", "EventHandlerHost.dll"));
            startInfo.ArgumentList.Add(nameof(GetAzureKeyVaultBuildEventHandlerPlugIn));
            foreach (var argument in Defaults.Concat(properties).Append("--secure-variable").Append("DbPassword="))
                startInfo.ArgumentList.Add(argument.Replace("{folder}", _vault.Folder));
            foreach (var setting in _vault.Settings.Concat(settings))
                startInfo.Environment[setting.Key] = setting.Value;
            using var process = Process.Start(startInfo);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private (int ExitCode, string Output) RunHost(params string[] properties) => RunHost(new Dictionary<string, string>(), properties);

        [Theory]
        [InlineData("new-value", "ClientSecret=app-secret")]
        [InlineData("old-value", "ClientSecret=app-secret", "SecretVersion=v1")]
        public void ClientCredentials_SetTheVariable(string expected, params string[] properties)
        {
            var (exitCode, output) = RunHost(properties);

            Assert.Equal(0, exitCode);
            Assert.Contains("Variable 'DbPassword' was set to secret value **********", output);
            Assert.Contains("Variable DbPassword = " + expected, output);
        }

        [Theory]
        [InlineData("CertificatePath={folder}/client-pw.pfx", "CertificatePassword=pfx-pw")]
        [InlineData("CertificatePath={folder}/client.pfx")]
        [InlineData("CertificateSource=Store", "CertificateFindBy=Thumbprint", "CertificateThumbprint={thumbprint}")]
        [InlineData("CertificateSource=Store", "CertificateFindBy=Subject", "CertificateSubject={subject}")]
        public void ClientCertificate_FromFileOrStore_SetsTheVariable(params string[] properties)
        {
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(_vault.Folder, "client.pfx"), null, X509KeyStorageFlags.Exportable);
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                var (exitCode, output) = RunHost(properties.Append("AuthenticationType=ClientCertificate")
                    .Select(p => p.Replace("{thumbprint}", certificate.Thumbprint).Replace("{subject}", _vault.Subject)).ToArray());

                Assert.Equal(0, exitCode);
                Assert.Contains("Variable DbPassword = new-value", output);
            }
            finally
            {
                store.Remove(certificate);
            }
        }

        [Fact]
        public void DefaultAzureCredential_UsesTheEnvironmentSettings()
        {
            var settings = new Dictionary<string, string> { ["AZURE_TENANT_ID"] = "tenant-1", ["AZURE_CLIENT_ID"] = "app-1", ["AZURE_CLIENT_SECRET"] = "app-secret" };

            var (exitCode, output) = RunHost(settings, "AuthenticationType=DefaultAzureCredential");

            Assert.Equal(0, exitCode);
            Assert.Contains("Variable DbPassword = new-value", output);
        }

        [Theory]
        [InlineData("Azure Key Vault request failed (HTTP 404): A secret with (name/id) nope was not found in this key vault.", "ClientSecret=app-secret", "SecretName=nope")]
        [InlineData("ClientSecretCredential authentication failed", "ClientSecret=wrong")]
        [InlineData("Certificate file not found: '/nowhere/client.pfx'.", "AuthenticationType=ClientCertificate", "CertificatePath=/nowhere/client.pfx")]
        public void Errors_FailTheBuildOnlyWithFailBuildOnError(string message, params string[] properties)
        {
            var (exitCode, output) = RunHost(properties);
            Assert.Equal(1, exitCode);
            Assert.Contains("[Failed] " + message, output);
            Assert.Contains("Result: Failed", output);

            (exitCode, output) = RunHost(properties.Append("FailBuildOnError=false").ToArray());
            Assert.Equal(0, exitCode);
            Assert.Contains("[Failed] " + message, output);
            Assert.Contains("Variable DbPassword = \n", output);
        }

        private static Result Run(EventHandlerContext context, params string[] properties)
        {
            context.Variables["DbPassword"] = new BuildVariable(null, true);
            return Program.Run(Program.CreateHandler(nameof(GetAzureKeyVaultBuildEventHandlerPlugIn), Defaults.Concat(properties)), context);
        }

        [Theory]
        [InlineData("The Vault URL is required.", "VaultUrl=")]
        [InlineData("The Vault URL is invalid.", "VaultUrl=myvault.vault.azure.net")]
        [InlineData("The Secret Name is required.", "SecretName=")]
        [InlineData("A Variable Name must be selected.", "VariableName=")]
        [InlineData("The Tenant ID is required for Client Credentials authentication.", "TenantId=", "ClientSecret=s")]
        [InlineData("The Client Secret is required for Client Credentials authentication.")]
        [InlineData("The Client ID is required for Client Certificate authentication.", "AuthenticationType=ClientCertificate", "ClientId=")]
        [InlineData("The Certificate Path is required when using a certificate file.", "AuthenticationType=ClientCertificate")]
        [InlineData("The Certificate Thumbprint is required when finding by thumbprint.", "AuthenticationType=ClientCertificate", "CertificateSource=Store")]
        [InlineData("The Certificate Subject is required when finding by subject.", "AuthenticationType=ClientCertificate", "CertificateSource=Store", "CertificateFindBy=Subject")]
        public void Validate_RefusesIncompleteSettings(string message, params string[] properties)
        {
            var error = Assert.Throws<ValidationException>(() => Run(new EventHandlerContext(), properties));
            Assert.StartsWith(message, error.Message);
        }

        [Fact]
        public void StopRequested_EndsTheHandlerBeforeTheFetch()
        {
            var context = new EventHandlerContext();
            context.RequestStop();

            Assert.Equal(Result.Canceled, Run(context, "ClientSecret=app-secret"));
            Assert.Empty(context.Messages);
            Assert.Null(context.Variables["DbPassword"].Value);
        }
    }
}
