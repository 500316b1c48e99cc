/*
 * Drives the build cmdlets end to end: each test builds one script, and Run prefixes it with a
 * Connect-Service call that stores the connection in $c. The PowerShellSession runs every script
 * in the same runspace against a StandInServer seeded from State. Server changes and runspace
 * variables from earlier Run calls stay visible to later ones within a test. xUnit creates a new
 * instance for every test, so each test starts from the seeded projects and agents. Assertions
 * read the Result's Output, Errors and Warnings, and scripts turn objects into strings with
 * ForEach-Object so they compare as plain text.
 */
using System;
using System.Linq;
using Xunit;

namespace Continua.Tests
{
    /// <summary>
    /// The build cmdlets of Continua.Powershell.Build in a runspace with both modules imported, fed by Connect-Service
    /// of Continua.Powershell, against the stand-in server.
    /// </summary>
    public class BuildModuleTests : IDisposable
    {
        /// <summary>
        /// Seed for the StandInServer: one administrator whose credentials Connect repeats and two
        /// projects. It also holds four agents whose Status strings combine Online/Offline,
        /// Authorized/UnAuthorized and Faulted, so each filter row in
        /// GetRegisteredAgent_FiltersByStatusAndHostname selects a different subset.
        /// </summary>
        private const string State = @"{
            ""Users"": [ { ""UserName"": ""admin"", ""Password"": ""s3cret!"" } ],
            ""Administrators"": [ ""admin"" ],
            ""Projects"": [ { ""Name"": ""Alpha"", ""Slug"": ""alpha"" }, { ""Name"": ""Beta"", ""Slug"": ""beta"" } ],
            ""Agents"": [
                { ""Hostname"": ""build-01"", ""Status"": ""Online, Authorized"" },
                { ""Hostname"": ""build-02"", ""Status"": ""Offline, Authorized"" },
                { ""Hostname"": ""test-01"", ""Status"": ""Online, UnAuthorized"" },
                { ""Hostname"": ""test-02"", ""Status"": ""Offline, UnAuthorized, Faulted"" } ] }";

        /// <summary>
        /// Prepended to every script by Run, so $c is reassigned on each call; the user name and
        /// password must match the administrator entry in State.
        /// </summary>
        private const string Connect = "$c = Connect-Service localhost (New-Object System.Net.NetworkCredential('admin', 's3cret!')); ";
        /// <summary>
        /// Creates configuration Nightly in project Alpha and keeps it in $cfg; only tests that
        /// prepend it get the configuration.
        /// </summary>
        private const string Nightly = "$cfg = $c | New-Configuration -ProjectName Alpha -Name Nightly -Description 'every night'; ";

        /// <summary>
        /// One server per test instance, disposed after the session in Dispose.
        /// </summary>
        private readonly StandInServer _server = new StandInServer(State);
        private readonly PowerShellSession _session = new PowerShellSession(importBuildModule: true);

        public void Dispose()
        {
            // The session is disposed before the server it connects to.
            _session.Dispose();
            _server.Dispose();
        }

        private PowerShellSession.Result Run(string script) => _session.Run(Connect + script);

        [Fact]
        public void Configurations_NewGetUpdateRemove()
        {
            // Creates Nightly and also Release, but only $cfg is printed, so the single line shows
            // that New-Configuration returns the created object with its project and the default
            // VersionFormat.
            var created = Run(Nightly + "$c | New-Configuration -ProjectName Alpha -Name Release | Out-Null; $cfg | ForEach-Object { \"$($_.Name)|$($_.Project.Name)|$($_.VersionFormat)\" }");
            Assert.Empty(created.Errors);
            Assert.Equal(new object[] { "Nightly|Alpha|1.0.0.$Build.BuildNumber$" }, created.Output);
            // Names compare without regard to case: 'nightly' collides with the existing
            // 'Nightly', and the error quotes the name as given.
            Assert.Equal("A configuration named 'nightly' already exists in this project.", Assert.Single(Run("$c | New-Configuration -ProjectName Alpha -Name nightly").Errors));

            // -ConfigurationName takes a case-insensitive wildcard: 'n*' matches Nightly but not
            // Release.
            Assert.Equal(new object[] { "Nightly" }, Run("$c | Get-Configuration -ProjectName Alpha -ConfigurationName 'n*' | ForEach-Object Name").Output);
            // Configurations belong to one project, so Beta still has none.
            Assert.Empty(Run("$c | Get-Configuration -ProjectName Beta").Output);

            // Changes Description on a freshly fetched object and sends it back; the second
            // Get-Configuration shows that the server stored the change, not just the local copy.
            var updated = Run("$cfg = $c | Get-Configuration -ProjectName Alpha -ConfigurationName Nightly; $cfg.Description = 'changed'; $c | Update-Configuration $cfg | Out-Null; $c | Get-Configuration -ProjectName Alpha -ConfigurationName Nightly | ForEach-Object Description");
            Assert.Equal(new object[] { "changed" }, updated.Output);

            // Without -ConfigurationName the cmdlet only writes a warning and no error, and
            // Nightly is still there for the next call.
            Assert.Equal(new[] { "No configuration specified" }, Run("$c | Remove-Configuration -ProjectName Alpha").Warnings);
            // Success is also reported on the warning stream.
            Assert.Equal(new[] { "Deleted 'Nightly' configuration from 'Alpha' project" }, Run("$c | Remove-Configuration -ProjectName Alpha -ConfigurationName Nightly").Warnings);
            // Only Release is left once Nightly is deleted.
            Assert.Equal(new object[] { "Release" }, Run("$c | Get-Configuration -ProjectName Alpha | ForEach-Object Name").Output);
        }

        [Fact]
        public void QueueConfiguration_ThenStopBuild()
        {
            // Queues Nightly twice, first by object into $b and then by Id; only the second build
            // is printed, so its number is 2 and its State is Queued.
            var queued = Run(Nightly + "$b = $c | Queue-Configuration -Configuration $cfg; $c | Queue-Configuration -ConfigurationId $cfg.Id | ForEach-Object { \"$($_.Configuration.Name)#$($_.BuildNumber):$($_.State)\" }");
            Assert.Empty(queued.Errors);
            Assert.Equal(new object[] { "Nightly#2:Queued" }, queued.Output);

            // $b still holds the first build because runspace variables survive between Run calls;
            // stopping it by object returns the stopped build.
            Assert.Equal(new object[] { "Stopped" }, Run("$c | Stop-Build -Build $b | ForEach-Object { \"$($_.State)\" }").Output);
            // Stopping by Id reaches the build queued through -ConfigurationId.
            Assert.Equal(new object[] { "2:Stopped" }, Run("$c | Stop-Build -BuildId 2 | ForEach-Object { \"$($_.Id):$($_.State)\" }").Output);
            // An unknown Id gives exactly one error, which names the Id.
            Assert.Equal("Build 7 does not exist.", Assert.Single(Run("$c | Stop-Build -BuildId 7").Errors));
        }

        [Fact]
        public void NewStage_AddsTheStageWithItsGateCondition()
        {
            // Adds stages three ways: by positional name, configuration and description; again
            // after reading $cfg afresh; and by -ConfigName alone. StageOrder follows the order of
            // the calls (0, 1, 2), and each stage gets the same default gate condition on failed
            // unit tests.
            var added = Run(Nightly + "$c | New-Stage Build $cfg 'compiles' | Out-Null; $cfg = $c | Get-Configuration -ProjectName Alpha; $c | New-Stage Test $cfg 'runs tests' | Out-Null; $c | New-Stage Deploy -ConfigName Nightly -Description ships | Out-Null; "
                + "$c | Get-Configuration -ProjectName Alpha | ForEach-Object Stages | ForEach-Object { \"$($_.StageOrder):$($_.Name):$($_.GateConditions[0].Left) $($_.GateConditions[0].Operator) $($_.GateConditions[0].Right)\" }");
            Assert.Empty(added.Errors);
            Assert.Equal(new object[] { "0:Build:$Stage.Metrics.UnitTests.Failed$ Equal 0", "1:Test:$Stage.Metrics.UnitTests.Failed$ Equal 0", "2:Deploy:$Stage.Metrics.UnitTests.Failed$ Equal 0" }, added.Output);
        }

        [Fact]
        public void Triggers_NewGetUpdateRemove()
        {
            // Creates a Daily trigger from the configuration object and a Repository trigger from
            // its Id. Hashtable entries in -TriggerProperties become plug-in properties, so only
            // the second trigger's Repository=main is printed.
            var created = Run(Nightly + "$c | New-Trigger -Configuration $cfg -Name 'Nightly build' -TriggerType Daily -TriggerProperties @{ Time = '2:0:0' } | Out-Null; "
                + "$c | New-Trigger -ConfigurationId $cfg.Id -Name 'On commit' -TriggerType Repository -TriggerProperties @{ Repository = 'main' } | ForEach-Object { \"$($_.Name)|$($_.PlugIn.Name)|$($_.PlugIn.Properties[0].Name)=$($_.PlugIn.Properties[0].Value)\" }");
            Assert.Empty(created.Errors);
            Assert.Equal(new object[] { "On commit|Repository|Repository=main" }, created.Output);

            // -Name is a case-insensitive wildcard, so 'nightly*' matches 'Nightly build'.
            Assert.Equal(new object[] { "Nightly build" }, Run("$cfg = $c | Get-Configuration -ProjectName Alpha; $c | Get-Trigger -Configuration $cfg -Name 'nightly*' | ForEach-Object Name").Output);
            // -Type matches the trigger type, not the name, so 'rep*' selects the Repository
            // trigger 'On commit'.
            Assert.Equal(new object[] { "On commit" }, Run("$cfg = $c | Get-Configuration -ProjectName Alpha; $c | Get-Trigger -ConfigurationId $cfg.Id -Type 'rep*' | ForEach-Object Name").Output);

            // Edits Description on the fetched trigger and sends it back with its configuration.
            // The listing is in creation order, and the untouched trigger shows an empty
            // Description.
            var updated = Run("$cfg = $c | Get-Configuration -ProjectName Alpha; $t = $c | Get-Trigger -Configuration $cfg -Name 'On commit'; $t.Description = 'every push'; $c | Update-Trigger -Configuration $cfg -Trigger $t | Out-Null; "
                + "$c | Get-Trigger -Configuration $cfg | ForEach-Object { \"$($_.Name):$($_.Description)\" }");
            Assert.Equal(new object[] { "Nightly build:", "On commit:every push" }, updated.Output);

            // The trigger to remove comes from an inner pipeline where 'On*' matches only 'On
            // commit'.
            var removed = Run("$cfg = $c | Get-Configuration -ProjectName Alpha; $c | Remove-Trigger -Trigger ($c | Get-Trigger -Configuration $cfg -Name 'On*'); $c | Get-Trigger -Configuration $cfg | ForEach-Object Name");
            Assert.Empty(removed.Errors);
            Assert.Equal(new object[] { "Nightly build" }, removed.Output);
        }

        /// <summary>
        /// When both switches of a pair are given, the cmdlet warns and ignores that pair while the
        /// other filters still apply. So '-Online -Offline -Hostname test*' returns both test
        /// agents, and '-Authorized -Unauthorized -Offline' returns both offline agents.
        /// </summary>
        [Theory]
        [InlineData("", "build-01,build-02,test-01,test-02", null)]
        [InlineData("-Online", "build-01,test-01", null)]
        [InlineData("-Offline -Authorized", "build-02", null)]
        [InlineData("-Unauthorized", "test-01,test-02", null)]
        [InlineData("-Faulted", "test-02", null)]
        [InlineData("-Hostname 'BUILD*'", "build-01,build-02", null)]
        [InlineData("-Online -Offline -Hostname 'test*'", "test-01,test-02", "Cannot use Online and Offline switches together.")]
        [InlineData("-Authorized -Unauthorized -Offline", "build-02,test-02", "Cannot use Authorized and Unauthorized switches together.")]
        public void GetRegisteredAgent_FiltersByStatusAndHostname(string filters, string expected, string warning)
        {
            // filters is pasted into the script as written, so the empty row runs the cmdlet with
            // no filter at all.
            var result = Run($"$c | Get-RegisteredAgent {filters} | ForEach-Object Hostname");
            Assert.Empty(result.Errors);
            // expected is a comma-joined list split back into hostnames, compared in seed order.
            Assert.Equal(expected.Split(','), result.Objects<string>());
            // Counts warnings that start with the expected text. When no warning is expected, the
            // prefix becomes "", which every warning matches, so a zero count means no warnings at
            // all.
            Assert.Equal(warning == null ? 0 : 1, result.Warnings.Count(w => w.StartsWith(warning ?? "")));
        }

        [Fact]
        public void AuthorizeAndDeauthorizeAgent_ChangeItsStatus()
        {
            // Pipes the found agent into Authorize-Agent; the returned Status keeps Online and
            // switches to Authorized.
            var authorized = Run("$c | Get-RegisteredAgent -Hostname test-01 | ForEach-Object { $c | Authorize-Agent -Agent $_ } | ForEach-Object { \"$($_.Status)\" }");
            Assert.Equal(new object[] { "Online, Authorized" }, authorized.Output);
            // test-01 now joins the two build agents under -Authorized, still in seed order.
            Assert.Equal(new[] { "build-01", "build-02", "test-01" }, Run("$c | Get-RegisteredAgent -Authorized | ForEach-Object Hostname").Objects<string>());

            // Deauthorizes by AgentId rather than by object; Online is kept and only the
            // authorization part changes.
            var deauthorized = Run("$id = ($c | Get-RegisteredAgent -Hostname build-01).AgentId; $c | Deauthorize-Agent -AgentId $id | ForEach-Object { \"$($_.Hostname):$($_.Status)\" }");
            Assert.Equal(new object[] { "build-01:Online, UnAuthorized" }, deauthorized.Output);
            // A random guid matches no registered agent, so the cmdlet writes one error.
            Assert.Equal("The agent is not registered.", Assert.Single(Run("$c | Authorize-Agent -AgentId ([guid]::NewGuid())").Errors));
        }
    }
}
