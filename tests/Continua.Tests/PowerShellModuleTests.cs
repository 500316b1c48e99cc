/*
 * Runs the connection, installation, project, project-variable, validation and XML cmdlets end to
 * end, each test with its own StandInServer holding State and its own PowerShellSession, both
 * closed in Dispose. Scripts go through Run, which logs in first and leaves the connection in $c.
 * The assembly attribute above the namespace turns off parallel runs for every test class in the
 * assembly, so servers, sessions and child processes of different tests never overlap.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Continua.Tests
{
    /// <summary>
    /// The cmdlets of Continua.Powershell in a runspace with the built module imported, against the stand-in server.
    /// </summary>
    public class PowerShellModuleTests : IDisposable
    {
        private const string State = @"{
            ""Users"": [ { ""UserName"": ""admin"", ""Password"": ""s3cret!"", ""FirstName"": ""Ada"", ""LastName"": ""Admin"" } ],
            ""Administrators"": [ ""admin"" ],
            ""Projects"": [
                { ""Name"": ""Alpha"", ""Slug"": ""alpha"", ""Description"": ""first"" },
                { ""Name"": ""Beta"", ""Slug"": ""beta"", ""Description"": ""second"" },
                { ""Name"": ""Gamma"", ""Slug"": ""gamma"", ""Description"": ""third"" } ] }";

        /// <summary>
        /// Besides being prepended by Run, $c stays in the session's runspace, which lets a later
        /// script use the old connection without logging in again.
        /// </summary>
        private const string Connect = "$c = Connect-Service localhost (New-Object System.Net.NetworkCredential('admin', 's3cret!')); ";

        private readonly StandInServer _server = new StandInServer(State);
        private readonly PowerShellSession _session = new PowerShellSession();

        public void Dispose()
        {
            _session.Dispose();
            _server.Dispose();
        }

        private PowerShellSession.Result Run(string script) => _session.Run(Connect + script);

        private string[] ProjectNames() => Run("$c | Get-Project | ForEach-Object Name").Objects<string>().ToArray();

        [Fact]
        public void InstallUser_CreatesTheFirstUserOnlyOnAnEmptyServer()
        {
            using (var empty = new StandInServer("{}"))
            {
                // Install-User is run without $c, and it needs a server with no users, as the one
                // started with "{}" has.
                var first = _session.Run("Install-User root 'pa55word' Rita Root rita@example.com | ForEach-Object FullName");
                Assert.Equal(new object[] { "Rita Root" }, first.Output);

                var second = _session.Run("Install-User other 'pa55word' Otto Other otto@example.com");
                Assert.Empty(second.Output);
                Assert.Contains("only be run when there are no users", Assert.Single(second.Errors));

                // The installed user can log in, and is an administrator who may add users.
                var added = _session.Run("Connect-Service localhost (New-Object System.Net.NetworkCredential('ROOT', 'pa55word')) | New-User otto otto Otto Other otto@example.com -Password 'pa55word' | ForEach-Object UserName");
                Assert.Empty(added.Errors);
                Assert.Equal(new object[] { "otto" }, added.Output);
            }
        }

        [Fact]
        public void ConnectService_WrongCredentialsFailTheNextCmdlet()
        {
            // Connect-Service itself reports nothing wrong; the failed login surfaces as the
            // single error of the next cmdlet that uses the connection.
            var result = _session.Run("Connect-Service -HostName localhost -Credentials (New-Object System.Net.NetworkCredential('admin', 'wrong')) | Get-Project");
            Assert.Empty(result.Output);
            Assert.Equal("Failed to authenticate user.", Assert.Single(result.Errors));

            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, ProjectNames());
        }

        [Fact]
        public void ConnectService_LogsInOncePerConnection()
        {
            Assert.Empty(Run("$c | Get-Project").Errors);

            // The server starts again with another password: the connection keeps its login,
            // while a new connection with the old password is refused.
            var port = _server.Port;
            _server.Dispose();
            using (new StandInServer(State.Replace("s3cret!", "changed!"), port))
            {
                // _session.Run skips Connect, so $c here is the one the earlier script left in the
                // runspace, whereas Run builds a new one.
                Assert.Equal(3, _session.Run("$c | Get-Project").Output.Count);
                Assert.Equal("Failed to authenticate user.", Assert.Single(Run("$c | Get-Project").Errors));
            }
        }

        [Theory]
        [InlineData("", "Alpha,Beta,Gamma")]
        [InlineData("-ProjectName 'g*'", "Gamma")]
        [InlineData("-ProjectList ' gamma,,BETA '", "Gamma,Beta")]
        [InlineData("-ProjectName 'b*' -ProjectList 'beta,Alpha'", "Beta,Alpha")]
        [InlineData("-Project ($c | Get-Project -ProjectName Beta) -ProjectName 'beta'", "Beta")]
        public void GetProject_MergesTheSelectorsWithoutDuplicates(string selectors, string expected)
        {
            // List entries are trimmed, blanks dropped and matched regardless of case, while
            // output keeps the server's names; wildcard matches come first and list entries follow
            // without repeats, so 'b*' plus 'beta,Alpha' gives Beta then Alpha, and an object plus
            // a name for one project gives it once.
            var result = Run($"$c | Get-Project {selectors} | ForEach-Object Name");
            Assert.Empty(result.Errors);
            Assert.Equal(expected.Split(','), result.Objects<string>());
        }

        [Fact]
        public void GetProject_MissingNameInTheList()
        {
            // With -IgnoreFailures the missing name becomes a warning and the found project is
            // still output; without it the same miss is an error and nothing is output.
            var ignored = Run("$c | Get-Project -ProjectList 'Beta,Nope' -IgnoreFailures | ForEach-Object Name");
            Assert.Equal(new object[] { "Beta" }, ignored.Output);
            Assert.Equal("Could not find project 'Nope'", Assert.Single(ignored.Warnings));

            var failed = Run("$c | Get-Project -ProjectList 'Beta,Nope' | ForEach-Object Name");
            Assert.Empty(failed.Output);
            Assert.Equal("Could not find project 'Nope'", Assert.Single(failed.Errors));
        }

        [Fact]
        public void UpdateProject_ReturnsTheServersCopy()
        {
            // The edited local copy is sent back and the output is the object the server returns;
            // the reread confirms the stored change.
            var result = Run("$p = $c | Get-Project -ProjectName Beta; $p.Description = 'changed'; $c | Update-Project -Project $p | ForEach-Object Description");
            Assert.Equal(new object[] { "changed" }, result.Output);
            Assert.Equal(new object[] { "changed" }, Run("$c | Get-Project -ProjectName Beta | ForEach-Object Description").Output);

            // Renaming to 'alpha' clashes with Alpha because project names are compared regardless
            // of case.
            var clash = Run("$p = $c | Get-Project -ProjectName Beta; $p.Name = 'alpha'; $c | Update-Project -Project $p");
            Assert.Equal("A project named 'alpha' already exists.", Assert.Single(clash.Errors));
        }

        [Fact]
        public void RemoveProject_ByNameThenAgain()
        {
            var removed = Run("$c | Remove-Project -ProjectName Gamma");
            Assert.Empty(removed.Errors);
            Assert.Equal(new[] { "Alpha", "Beta" }, ProjectNames());

            var again = Run("$c | Remove-Project -ProjectList Gamma -IgnoreFailures");
            Assert.Equal("Could not find project 'Gamma'", Assert.Single(again.Warnings));
            Assert.Equal(new[] { "Alpha", "Beta" }, ProjectNames());
        }

        [Fact]
        public void NewProjectVariable_AddsTheVariableToEachProjectOnce()
        {
            // -Type accepts 'text' in any case and maps it to ElementType Text; the variable is
            // output once even though it went to two projects.
            var added = Run("$c | New-ProjectVariable -ProjectList 'Alpha,Beta' -Name Version -Value 42 -Type text | ForEach-Object { \"$($_.Name)=$($_.Value):$($_.ElementType)\" }");
            Assert.Equal(new object[] { "Version=42:Text" }, added.Output);
            var onServer = Run("$c | Get-Project | ForEach-Object { \"$($_.Name):$($_.Variables.Name)\" }");
            Assert.Equal(new object[] { "Alpha:Version", "Beta:Version", "Gamma:" }, onServer.Output);

            // Variable names clash regardless of case: each project that already has one gets a
            // warning, and a summary warning follows when no project received the variable.
            var twice = Run("$c | New-ProjectVariable -ProjectName Alpha -Name VERSION -Value 1");
            Assert.Empty(twice.Output);
            Assert.Equal(new[] { "Project 'Alpha' already has a variable named 'VERSION'", "Unable to add variable 'VERSION' to any project." }, twice.Warnings);

            // Without any project selector the cmdlet only warns.
            Assert.Equal(new[] { "A project must be specified" }, Run("$c | New-ProjectVariable -Name Other").Warnings);
        }

        [Theory]
        [InlineData("$c | New-ProjectVariable -ProjectName Alpha -Name v -Type bogus", "'bogus' is not a valid member of the 'ElementType' enum type")]
        [InlineData("Install-User 'bad name' 'pa55word' A B a@b.c", "UserName for this user can only contain letters, numbers, dashes or underscores.")]
        [InlineData("Install-User good 'no spaces' A B a@b.c", "Password can only contain letters, numbers and special characters.")]
        public void ValidationAttributes_RefuseBadArguments(string command, string message)
        {
            // Each bad value is refused with a single error that contains the enum conversion or
            // validation message.
            var result = Run(command);
            Assert.Contains(message, Assert.Single(result.Errors));
        }

        [Fact]
        public void ExportToXml_ThenImportFromXml_GivesTheSameObjects()
        {
            // A unique name under the temp folder keeps runs from sharing a file, and finally
            // deletes it even when an assertion fails.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                Run("$c | New-ProjectVariable -ProjectName Beta -Name Version -Value 42");
                // The description includes Id, so ids must survive export and import too.
                var describe = "ForEach-Object { \"$($_.Id)|$($_.Name)|$($_.Description)|$($_.Variables.Name)\" }";
                var original = Run($"$c | Get-Project | {describe}").Output;

                Assert.Empty(Run($"$c | Get-Project | Export-ToXml -FileName '{file}'").Errors);
                Assert.Equal(original, Run($"Import-FromXml -FileName '{file}' | {describe}").Output);
                // Without -FileName the XML passes through the pipeline instead of a file and
                // imports the same way.
                Assert.Equal(original, Run($"$c | Get-Project | Export-ToXml | Import-FromXml | {describe}").Output);

                var existing = Run($"$c | Get-Project | Export-ToXml -FileName '{file}'");
                Assert.Contains("already exists", Assert.Single(existing.Errors));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
