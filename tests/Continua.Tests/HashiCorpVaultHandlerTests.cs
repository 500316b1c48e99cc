/*
 * Tests the HashiCorp Vault secret handler through the EventHandlerHost Program. Each test
 * instance starts the VaultServer stub as a separate dotnet process on a free port, seeded from
 * State through a temporary data file. The constructor waits for the stub's first output line
 * before any test runs. Run appends the test's properties to the defaults, creates the handler
 * from its plug-in type name, and runs it against one EventHandlerContext whose Variables and
 * Messages the assertions inspect. Dispose kills the process and removes the data file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Shared.Exceptions;
using EventHandlerHost;
using Xunit;

namespace Continua.Tests
{
    /// <summary>
    /// The HashiCorp Vault build event handler, run by the example host's context against the
    /// Vault stand-in.
    /// </summary>
    public class HashiCorpVaultHandlerTests : IDisposable
    {
        /// <summary>
        /// Seed for the stub: secrets by path, tokens with the paths they may read ('*' for all),
        /// and AppRole, userpass and LDAP logins, each with its secret and allowed path prefixes.
        /// The admin/ entries serve the namespace rows.
        /// </summary>
        private const string State = @"{
            ""Secrets"": { ""secret/app"": { ""password"": ""s3cret-value"", ""user"": ""deploy"" }, ""admin/secret/app"": { ""password"": ""ns-value"" } },
            ""Tokens"": { ""root-token"": [ ""*"" ], ""other-token"": [ ""secret/other"" ] },
            ""AppRoles"": { ""role-1"": { ""Secret"": ""sid-1"", ""Paths"": [ ""*"" ] } },
            ""UserPass"": { ""alice"": { ""Secret"": ""alice-pw"", ""Paths"": [ ""secret/"" ] } },
            ""Ldap"": { ""bob"": { ""Secret"": ""bob-pw"", ""Paths"": [ ""admin/"" ] } } }";

        private readonly Process _vault;
        private readonly string _dataFile = Path.GetTempFileName();
        private readonly string _url;
        private readonly EventHandlerContext _context = new EventHandlerContext();

        public HashiCorpVaultHandlerTests()
        {
            // The stub listens on the port from StandInServer.FreePort, and _url points the
            // handler at it.
            var port = StandInServer.FreePort();
            _url = $"http://127.0.0.1:{port}";
            File.WriteAllText(_dataFile, State);
            // Runs the built stub with dotnet, passing the port and the data file; stdout is
            // redirected so the constructor can read from it.
            _vault = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Paths.Output("stubs/VaultServer", "VaultServer.dll"), "--port", port.ToString(), "--data", _dataFile },
                RedirectStandardOutput = true
            });
            // Reading one line blocks until the stub has written its first output, so tests start
            // only after that.
            _vault.StandardOutput.ReadLine();
            // DbPassword exists as a secure variable with no value, so the handler has a target to
            // set and failures can be checked by its staying null.
            _context.Variables["DbPassword"] = new BuildVariable(null, true);
        }

        public void Dispose()
        {
            // WaitForExit after Kill makes sure the process has ended before the data file is
            // deleted.
            _vault.Kill();
            _vault.WaitForExit();
            File.Delete(_dataFile);
        }

        private Result Run(params string[] properties)
        {
            // The defaults read key password at path app into DbPassword and fail the build on
            // error. The test's properties come after them, and rows that repeat a key, such as
            // SecretKey=nope or VaultUrl=, expect the later value to apply.
            var defaults = new[] { "VaultUrl=" + _url, "SecretPath=app", "SecretKey=password", "VariableName=DbPassword", "FailBuildOnError=true" };
            // CreateHandler builds the plug-in from its type name and the name=value strings, and
            // Program.Run executes it with the shared context and returns the Result.
            return Program.Run(Program.CreateHandler(nameof(GetHashiCorpVaultSecretBuildEventHandlerPlugIn), defaults.Concat(properties)), _context);
        }

        /// <summary>
        /// Joins all message texts, so Contains checks can match any one message.
        /// </summary>
        private string Log => string.Join("\n", _context.Messages.Select(m => m.Text));

        [Fact]
        public void Token_SetsTheSecureVariableWithoutLoggingTheValue()
        {
            Assert.Equal(Result.Successful, Run("Token=root-token"));

            Assert.Equal("s3cret-value", _context.Variables["DbPassword"].Value);
            // The log shows only a masked placeholder, and the next line proves the real value
            // never appears in it.
            Assert.Contains("Variable 'DbPassword' was set to secret value **********", Log);
            Assert.DoesNotContain("s3cret-value", Log);
        }

        /// <summary>
        /// One login route per row: AppRole, userpass with the password expanded from
        /// %AlicePassword%, LDAP into namespace admin, and a full API path whose segments name the
        /// namespace. The namespace routes read admin/secret/app and so expect ns-value.
        /// </summary>
        [Theory]
        [InlineData("s3cret-value", "AuthenticationType=AppRole", "RoleId=role-1", "AppRoleSecretId=sid-1")]
        [InlineData("s3cret-value", "AuthenticationType=UserPass", "Username=alice", "Password=%AlicePassword%")]
        [InlineData("ns-value", "AuthenticationType=LDAP", "Username=bob", "Password=bob-pw", "Namespace=admin")]
        [InlineData("ns-value", "Token=root-token", "UseFullApiPath=true", "FullApiPath=/v1/admin/secret/data/app")]
        public void LoginsNamespaceAndFullPath_ReadTheSecret(string expected, params string[] properties)
        {
            // Set for every row, but only the userpass row refers to it.
            _context.Variables["AlicePassword"] = new BuildVariable("alice-pw", true);

            Assert.Equal(Result.Successful, Run(properties));

            Assert.Equal(expected, _context.Variables["DbPassword"].Value);
        }

        /// <summary>
        /// Failures reported as messages: an unknown key (listing the available keys), a token
        /// without access to the path, a wrong password, a variable missing from the context, and
        /// an unknown variable inside an expression.
        /// </summary>
        [Theory]
        [InlineData("Key 'nope' was not found in secret at path 'app'. Available keys: password, user", "Token=root-token", "SecretKey=nope")]
        [InlineData("HashiCorp Vault request failed (HTTP Forbidden): permission denied", "Token=other-token")]
        [InlineData("HashiCorp Vault request failed (HTTP BadRequest): invalid username or password", "AuthenticationType=UserPass", "Username=alice", "Password=wrong")]
        [InlineData("Failed to set build variable 'Missing'.", "Token=root-token", "VariableName=Missing")]
        [InlineData("Failed to expand expression for Token: The variable 'Unknown' does not exist.", "Token=%Unknown%")]
        public void Errors_FailTheBuildOnlyWithFailBuildOnError(string message, params string[] properties)
        {
            Assert.Equal(Result.Failed, Run(properties));
            Assert.Contains(message, Log);

            // With FailBuildOnError=false appended, the same failure returns Successful, and
            // DbPassword is still null after both runs.
            Assert.Equal(Result.Successful, Run(properties.Append("FailBuildOnError=false").ToArray()));
            Assert.Null(_context.Variables["DbPassword"].Value);
        }

        /// <summary>
        /// Incomplete or malformed settings make Run throw ValidationException instead of returning
        /// a Result; StartsWith lets a message continue past the checked text.
        /// </summary>
        [Theory]
        [InlineData("The Vault URL is required.", "VaultUrl=", "Token=t")]
        [InlineData("The Vault URL is invalid.", "VaultUrl=vault.example.com/v1", "Token=t")]
        [InlineData("The Vault URL has an unclosed variable reference '%Port'.", "VaultUrl=%Host%:%Port", "Token=t")]
        [InlineData("The Secret Key is required.", "SecretKey=", "Token=t")]
        [InlineData("The Full API Path must contain '/data/'", "UseFullApiPath=true", "FullApiPath=/v1/secret/app", "Token=t")]
        [InlineData("The Token is required for Token authentication.", "Token=")]
        [InlineData("The Secret ID is required for AppRole authentication.", "AuthenticationType=AppRole", "RoleId=r")]
        [InlineData("The Password is required for LDAP authentication.", "AuthenticationType=LDAP", "Username=u")]
        public void Validate_RefusesIncompleteSettings(string message, params string[] properties)
        {
            var error = Assert.Throws<ValidationException>(() => Run(properties));
            Assert.StartsWith(message, error.Message);
        }

        [Fact]
        public void StopRequested_EndsTheHandlerBeforeTheRead()
        {
            _context.RequestStop();

            // Stopping first makes the handler return Canceled without writing a message or
            // setting the variable.
            Assert.Equal(Result.Canceled, Run("Token=root-token"));
            Assert.Empty(_context.Messages);
            Assert.Null(_context.Variables["DbPassword"].Value);
        }

        /// <summary>
        /// The leading slash is optional, surrounding spaces are trimmed, and v1 and data match in
        /// any case. The segments between v1 and the mount form the namespace, the segment before
        /// data is the mount, and the rest is the secret path. So 'v1/admin/team/kv/DATA/app/db'
        /// gives namespace admin/team, mount kv and path app/db, and no extra segment gives a null
        /// namespace.
        /// </summary>
        [Theory]
        [InlineData("/v1/secret/data/myapp", null, "secret", "myapp")]
        [InlineData("v1/admin/team/kv/DATA/app/db", "admin/team", "kv", "app/db")]
        [InlineData(" /V1/admin/secret/data/app ", "admin", "secret", "app")]
        public void ParseFullApiPath_SplitsNamespaceMountAndPath(string fullPath, string vaultNamespace, string mountPoint, string secretPath)
        {
            GetHashiCorpVaultSecretBuildEventHandlerPlugIn.ParseFullApiPath(fullPath, out var ns, out var mount, out var path);

            Assert.Equal((vaultNamespace, mountPoint, secretPath), (ns, mount, path));
        }

        /// <summary>
        /// A missing data segment, nothing after data, or nothing between v1 and data each raise a
        /// ValidationException naming what is missing.
        /// </summary>
        [Theory]
        [InlineData("/v1/secret/myapp", "does not contain '/data/'")]
        [InlineData("/v1/secret/data/", "has no secret path")]
        [InlineData("/v1//data/app", "has no mount point")]
        public void ParseFullApiPath_RefusesIncompletePaths(string fullPath, string message)
        {
            var error = Assert.Throws<ValidationException>(() => GetHashiCorpVaultSecretBuildEventHandlerPlugIn.ParseFullApiPath(fullPath, out _, out _, out _));
            Assert.Contains(message, error.Message);
        }
    }
}
