/*
 * Drives the user, group, role and permission cmdlets through PowerShell scripts run in a
 * PowerShellSession against a StandInServer seeded with State, and checks the Output, Errors and
 * Warnings of each Result. xUnit creates a new instance per test, so the field initializers give
 * every test its own server and session, and Dispose closes both, keeping one test's changes out
 * of the next. Every script runs after Connect, which leaves the logged-in connection in $c for
 * the cmdlets to take from the pipeline.
 */
using System;
using System.Linq;
using Xunit;

namespace Continua.Tests
{
    /// <summary>
    /// The membership cmdlets of Continua.Powershell in a runspace with the built module imported, against the
    /// stand-in server.
    /// </summary>
    public class MembershipCmdletTests : IDisposable
    {
        // Testers is a member of Everyone.
        private const string State = @"{
            ""Users"": [
                { ""UserName"": ""admin"", ""Password"": ""s3cret!"", ""FirstName"": ""Ada"", ""LastName"": ""Admin"", ""Email"": ""ada@example.com"" },
                { ""UserName"": ""bob"", ""Password"": ""pa55word"", ""FirstName"": ""Bob"", ""LastName"": ""Builder"", ""Email"": ""bob@example.com"" },
                { ""UserName"": ""carol"", ""Password"": ""pa55word"", ""FirstName"": ""Carol"", ""LastName"": ""Coder"", ""Email"": ""carol@corp.org"" } ],
            ""Administrators"": [ ""admin"" ],
            ""Groups"": [
                { ""Id"": ""00000000-0000-0000-0000-000000000001"", ""Name"": ""Developers"" },
                { ""Id"": ""00000000-0000-0000-0000-000000000002"", ""Name"": ""Testers"" },
                { ""Id"": ""00000000-0000-0000-0000-000000000003"", ""Name"": ""Everyone"",
                  ""Members"": [ { ""Id"": ""00000000-0000-0000-0000-000000000002"", ""Name"": ""Testers"" } ] } ],
            ""Roles"": [
                { ""Name"": ""Builders"", ""Permissions"": [ ""Projects.View"", ""Projects.Edit"" ] },
                { ""Name"": ""Viewers"" } ] }";

        /// <summary>
        /// Logs in as the administrator listed in State; the trailing semicolon and space let Run
        /// append a script directly.
        /// </summary>
        private const string Connect = "$c = Connect-Service localhost (New-Object System.Net.NetworkCredential('admin', 's3cret!')); ";

        private readonly StandInServer _server = new StandInServer(State);
        private readonly PowerShellSession _session = new PowerShellSession();

        public void Dispose()
        {
            _session.Dispose();
            _server.Dispose();
        }

        /// <summary>
        /// Prepending Connect rebuilds $c with a fresh login on every call instead of reusing what
        /// an earlier script left in the runspace.
        /// </summary>
        private PowerShellSession.Result Run(string script) => _session.Run(Connect + script);

        /// <summary>
        /// Users expose UserName while groups, roles and permissions expose Name; the missing one
        /// is null, and null plus a string gives the string, so one projection serves every kind,
        /// e.g. the Developers group yields "Developers".
        /// </summary>
        private string[] Names(string script) => Run(script + " | ForEach-Object { $_.Name + $_.UserName }").Objects<string>().ToArray();

        [Fact]
        public void NewUser_WithAPasswordOrFromTheDirectory()
        {
            var added = Run("$c | New-User dave dave Dave Doe dave@example.com -Password 'pa55word' | ForEach-Object FullName");
            Assert.Equal(new object[] { "Dave Doe" }, added.Output);
            // Logging in as the new account, without $c, shows the password was stored.
            Assert.Equal(new object[] { "dave" }, _session.Run("Connect-Service localhost (New-Object System.Net.NetworkCredential('dave', 'pa55word')) | Get-User -UserName dave | ForEach-Object UserName").Output);

            Assert.Equal(new object[] { true }, Run("$c | New-User erin erin Erin Dir erin@corp.org -UseActiveDirectory | ForEach-Object IsLdapUser").Output);

            // With neither -Password nor -UseActiveDirectory a single error is written and, as the
            // listing below shows, no account is made; added users follow the seeded ones in
            // creation order.
            var refused = Run("$c | New-User fred fred Fred F fred@example.com");
            Assert.Equal("Must use active directory or provide a password", Assert.Single(refused.Errors));
            Assert.Equal(new[] { "admin", "bob", "carol", "dave", "erin" }, Names("$c | Get-User"));
        }

        [Theory]
        [InlineData("", "admin,bob,carol")]
        [InlineData("-UserName 'B*'", "bob")]
        [InlineData("-UserList 'carol, admin'", "carol,admin")]
        [InlineData("-FirstName 'c*' -LastName '*er'", "carol")]
        [InlineData("-UserName '*' -Email '*@example.com'", "admin,bob")]
        public void GetUser_SelectsAndFilters(string selectors, string expected)
        {
            // No selector returns all users in State order; -UserName matches wildcards regardless
            // of case; -UserList keeps the listed order after trimming; the filters combine with
            // AND, as '*er' matches two last names and 'c*' keeps one of them; -Email narrows the
            // '*' selection to the first two users.
            Assert.Equal(expected.Split(','), Names($"$c | Get-User {selectors}"));
        }

        [Fact]
        public void UpdateUser_StoresTheChange()
        {
            // The user is changed locally and sent back whole; the second read goes to the server
            // to show the change was stored, not just echoed.
            var updated = Run("$u = $c | Get-User -UserName bob; $u.Email = 'bob@builder.org'; $c | Update-User -User $u | ForEach-Object Email");
            Assert.Equal(new object[] { "bob@builder.org" }, updated.Output);
            Assert.Equal(new object[] { "bob@builder.org" }, Run("$c | Get-User -UserName bob | ForEach-Object Email").Output);
        }

        [Fact]
        public void NewGroup_ThenGetGroup()
        {
            Assert.Equal(new object[] { "QA:quality" }, Run("$c | New-Group QA -Description quality | ForEach-Object { \"$($_.Name):$($_.Description)\" }").Output);
            // Names clash regardless of case, and the message quotes the name as it was requested.
            Assert.Equal("A group with the name 'qa' already exists", Assert.Single(Run("$c | New-Group qa").Errors));
            Assert.Equal(new[] { "Developers", "Testers", "Everyone", "QA" }, Names("$c | Get-Group"));
        }

        [Fact]
        public void AddGroup_UsersAndGroups()
        {
            Assert.Equal(new[] { "bob", "carol" }, Names("$c | Add-Group -ToGroupName Developers -UserList 'bob,carol'"));
            Assert.Equal(new object[] { "Developers" }, Run("$c | Get-User -UserName carol | ForEach-Object { $_.Groups.Name }").Output);
            // Repeating an existing membership is a warning, not an error.
            Assert.Equal(new[] { "User 'bob' is already a member of 'Developers' group" }, Run("$c | Add-Group -ToGroupName Developers -UserName bob").Warnings);

            // The given group becomes a member of the destination group.
            Assert.Empty(Run("$c | Add-Group -ToGroupName Everyone -GroupName Developers").Warnings);
            // Nesting shows from both sides: Developers lists Everyone in MemberOf while its
            // Members stay the two users; interpolating an array joins the names with spaces.
            Assert.Equal(new object[] { "Everyone" }, Run("$c | Get-Group -GroupName Developers | ForEach-Object { $_.MemberOf.Name }").Output);
            Assert.Equal(new object[] { "bob carol" }, Run("$c | Get-Group -GroupName Developers | ForEach-Object { \"$($_.Members.Name)\" }").Output);
            Assert.Equal(new object[] { "Testers Developers" }, Run("$c | Get-Group -GroupName Everyone | ForEach-Object { \"$($_.Members.Name)\" }").Output);

            Assert.Equal(new[] { "Group 'Testers' is already a member of 'Everyone' group" }, Run("$c | Add-Group -ToGroupName Everyone -GroupName Testers").Warnings);
            // Testers already sits inside Everyone, so making Everyone a member of Testers would
            // form a loop and is refused with a warning.
            Assert.Equal(new[] { "Group 'Testers' is a member of 'Everyone' group. Adding group 'Everyone' as a member of 'Testers' would result in a circular reference" },
                Run("$c | Add-Group -ToGroupName Testers -GroupName Everyone").Warnings);
            // Testers still has no members; interpolating the empty Members gives one empty
            // string.
            Assert.Equal(new object[] { "" }, Run("$c | Get-Group -GroupName Testers | ForEach-Object { \"$($_.Members.Name)\" }").Output);
        }

        [Fact]
        public void NewRole_ThenGetRole()
        {
            Assert.Equal(new[] { "Releasers" }, Names("$c | New-Role Releasers -Description 'ship it'"));
            // Role names also clash regardless of case.
            Assert.Equal("A role with the name 'BUILDERS' already exists", Assert.Single(Run("$c | New-Role BUILDERS").Errors));
            Assert.Equal(new[] { "Builders", "Viewers", "Releasers" }, Names("$c | Get-Role"));
        }

        [Fact]
        public void Permissions_ByCategoryAddedToAndRemovedFromARole()
        {
            var configurations = Run("$c | Get-Permission -Category 'conf*' | ForEach-Object { \"$($_.Name)|$($_.DisplayName)\" }").Objects<string>();
            // Names carry the category as a prefix and come back in this fixed order; the next
            // check requires every display name to be non-empty.
            Assert.Equal(new[] { "View", "Create", "Edit", "Delete", "Administrator" }, configurations.Select(p => p.Split('|')[0].Replace("Configurations.", "")));
            Assert.All(configurations, p => Assert.NotEmpty(p.Split('|')[1]));

            // All five matching permissions go to Viewers, which had none, and the updated role is
            // output.
            var added = Run("$c | Add-Permission -PermissionName 'Configurations.*' -ToRoleList 'Viewers' | ForEach-Object { $_.Permissions.Count }");
            Assert.Equal(new object[] { 5 }, added.Output);

            // Builders held two permissions, so removing one leaves Projects.View, which the
            // reread from the server confirms.
            var removed = Run("$c | Remove-Permission -PermissionList 'Projects.Edit' -FromRoleName Builders | ForEach-Object { $_.Permissions -join ',' }");
            Assert.Equal(new object[] { "Projects.View" }, removed.Output);
            Assert.Equal(new object[] { "Projects.View" }, Run("$c | Get-Role -RoleName Builders | ForEach-Object { $_.Permissions -join ',' }").Output);

            // An unknown role gives a warning rather than an error.
            Assert.Equal(new[] { "No valid roles specified" }, Run("$c | Add-Permission -PermissionName 'Projects.View' -ToRoleName 'Nobody'").Warnings);
        }

        /// <summary>
        /// MembershipCommon: an object by id, then wildcard names, then a list of exact names
        /// (trimmed, any case), without duplicates; a missing listed name is an error, or a
        /// warning with -IgnoreFailures.
        /// </summary>
        [Theory]
        [InlineData("Add-Group -User ($c | Get-User -UserName carol) -ToGroup ($c | Get-Group -GroupName Testers)", "carol", null, null)]
        [InlineData("Add-Permission -Permission ($c | Get-Permission -PermissionName Projects.View) -ToRole ($c | Get-Role -RoleName Viewers)", "Viewers", null, null)]
        [InlineData("Get-Group -GroupName '*ers' -GroupList 'everyone,TESTERS'", "Developers,Testers,Everyone", null, null)]
        [InlineData("Get-Role -RoleList ' viewers,,Builders '", "Viewers,Builders", null, null)]
        [InlineData("Get-Permission -PermissionName 'Builds.*' -PermissionList 'builds.checkrepositories,Projects.View'", "Builds.CheckRepositories,Projects.View", null, null)]
        [InlineData("Get-User -UserList 'bob,nobody'", "", null, "Unable to find user 'nobody'")]
        [InlineData("Get-User -UserList 'bob,nobody' -IgnoreFailures", "bob", "Unable to find user 'nobody'", null)]
        [InlineData("Add-Group -ToGroupList 'Developers,Nope' -UserName bob", "", null, "Unable to find user/group 'Nope'")]
        [InlineData("Remove-Permission -PermissionList 'Nope' -FromRoleName Builders -IgnoreFailure", "", "Unable to find permission 'Nope'", null)]
        public void MembershipCommon_SelectorRules(string command, string expected, string warning, string error)
        {
            // The first two cases pass objects instead of names: Add-Group outputs the added user
            // and Add-Permission the updated role. In the group case '*ers' already takes
            // Developers and Testers, so the list only adds Everyone, and names come back in the
            // server's own spelling; in the role case the blank entry between the commas is
            // dropped.
            var result = Run($"$c | {command} | ForEach-Object {{ $_.Name + $_.UserName }}");
            // RemoveEmptyEntries turns an empty expected string into an empty array, so those
            // cases assert that nothing was output.
            Assert.Equal(expected.Split(',', StringSplitOptions.RemoveEmptyEntries), result.Objects<string>());
            Assert.Equal(warning, result.Warnings.FirstOrDefault());
            // SingleOrDefault also fails the case when more than one error is written.
            Assert.Equal(error, result.Errors.SingleOrDefault());
        }
    }
}
