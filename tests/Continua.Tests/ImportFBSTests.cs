using System;
using System.IO;
using System.Linq;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Constants;
using Xunit;

namespace Continua.Tests
{
    /// <summary>
    /// ImportFBS (on the Continua.Import library) run on FBS data folders the tests write.
    /// </summary>
    public class ImportFBSTests : IDisposable
    {
        private const string State = @"{ ""Users"": [ { ""UserName"": ""admin"", ""Password"": ""s3cret!"" }, { ""UserName"": ""joe"", ""Password"": ""joe12345"" } ],
            ""Administrators"": [ ""admin"" ], ""PasswordPolicy"": { ""MinNumOfDigits"": 1 },
            ""Roles"": [ { ""Id"": ""00000000-0000-0000-0000-000000000101"", ""Name"": ""System Administrator"", ""Permissions"": [ ""Administration.Administrator"" ] } ],
            ""RepositoryPlugIns"": [ { ""Name"": ""Bazaar"" }, { ""Name"": ""File System"" }, { ""Name"": ""Git"" }, { ""Name"": ""Mercurial"" }, { ""Name"": ""Perforce"" },
                { ""Name"": ""Subversion"" }, { ""Name"": ""Team Foundation Server"" } ] }";

        /// <summary>
        /// Declares the xsi prefix so the xsi:type attributes on the triggers and users below
        /// parse.
        /// </summary>
        private const string Xsi = @"xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""";

        /// <summary>
        /// Two projects. P1 has a group, a slash in its name, four triggers of which the last is a
        /// kind expected to be skipped, and two prompted variables, the second with a
        /// newline-separated value list. P2 has an empty group and a completion trigger pointing at
        /// P1, so that trigger can only be resolved once both configurations exist.
        /// </summary>
        private const string Projects = @"<ArrayOfProjectDef " + Xsi + @">
 <ProjectDef><ProjectID>P1</ProjectID><Name>App/1</Name><Group>Products</Group><Description>The app</Description>
  <PollingInterval>60000</PollingInterval><ProjectFile>C:\fb\app.fbz7</ProjectFile><Triggers>
   <TriggerDef xsi:type=""GitTrigger""><Name>Git main</Name><Description/><Active>true</Active><PollingInterval>5000</PollingInterval>
    <TriggerDelay>30</TriggerDelay><RemoteRepository>https://example.org/app.git</RemoteRepository><RemoteBranch>main</RemoteBranch>
    <TriggerVariables><VariableDef><Name>Mode</Name><Value>CI</Value><IsActive>true</IsActive></VariableDef></TriggerVariables></TriggerDef>
   <TriggerDef xsi:type=""SubversionTrigger""><Name>Svn trunk</Name><Description/><Active>true</Active><PollingInterval>0</PollingInterval>
    <TriggerDelay>10</TriggerDelay><Method>HTTPS</Method><SvnPath>svn.example.org/app</SvnPath><Username>builder</Username></TriggerDef>
   <TriggerDef xsi:type=""TimeTrigger""><Name>Nightly</Name><Description/><Active>true</Active><Properties>
    <Property><PropertyName>Frequency</PropertyName><Value>0</Value></Property>
    <Property><PropertyName>StartDateTime</PropertyName><Value>2012-01-01T02:00:00</Value></Property>
    <Property><PropertyName>DailySchedule</PropertyName><Value>0</Value></Property></Properties></TriggerDef>
   <TriggerDef xsi:type=""CVSTrigger""><Name>Old</Name><Description/><Active>true</Active></TriggerDef></Triggers>
  <VariablesToSet><VariableDef><Name>Version</Name><Value>1.0</Value><Prompt><PromptType>Text</PromptType></Prompt></VariableDef>
   <VariableDef><Name>Build Type</Name><Value>Debug</Value><Prompt><PromptType>DropDownList</PromptType><Values>Debug
Release</Values></Prompt></VariableDef></VariablesToSet></ProjectDef>
 <ProjectDef><ProjectID>P2</ProjectID><Name>Installer</Name><Group></Group><Description>Setup</Description>
  <PollingInterval>60000</PollingInterval><Triggers>
   <TriggerDef xsi:type=""ProjectCompletionTrigger""><Name>After App</Name><Description/><Active>true</Active>
    <CompletionType>Success</CompletionType><ProjectID>P1</ProjectID></TriggerDef></Triggers>
  <VariablesToSet><VariableDef><Name>Channel</Name><Value>beta</Value></VariableDef></VariablesToSet></ProjectDef>
</ArrayOfProjectDef>";

        /// <summary>
        /// The second role is named Administrator, which the full import expects to surface as the
        /// Administrators group tied to the system administrator role.
        /// </summary>
        private const string Roles = @"<ArrayOfRole><Role><Name>Dev</Name><Description>d</Description><Permissions>
 <Permission>ViewProjects</Permission><Permission>StartProjects</Permission></Permissions></Role>
 <Role><Name>Administrator</Name><Description>a</Description><Permissions><Permission>CreateUsers</Permission></Permissions></Role></ArrayOfRole>";

        /// <summary>
        /// One standard user whose first Roles entry is empty, and one directory user with a
        /// domain; the authentication-mode test shows which of them get created.
        /// </summary>
        private const string Users = @"<ArrayOfUser " + Xsi + @">
 <User xsi:type=""StandardUser""><FullName>Jane Doe</FullName><Username>jdoe</Username><Email>j@example.org</Email>
  <Roles><RoleForServers/><RoleForServers><RoleName>Dev</RoleName></RoleForServers></Roles></User>
 <User xsi:type=""ActiveDirectoryUser""><FullName>Bob Builder</FullName><Username>bob</Username><Email>b@example.org</Email><Domain>CORP</Domain>
  <Roles><RoleForServers><RoleName>Administrator</RoleName></RoleForServers></Roles></User></ArrayOfUser>";

        /// <summary>
        /// Fixed location the import writes its report to. It is shared by every run, so a test
        /// reads it right after its own import.
        /// </summary>
        private static readonly string Report = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaRel", "Continua", "Import", "FBSImportReport.html");

        /// <summary>
        /// Created for each test instance from State; the authentication-mode test starts a second
        /// one with a changed seed.
        /// </summary>
        private readonly StandInServer _server = new StandInServer(State);

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Runs the ImportFBS program with the given arguments and returns only its standard
        /// output.
        /// </summary>
        private static string Import(params string[] args) => ImportProgram.Run("ImportFBS", "ImportFBS", args);

        /// <summary>
        /// Writes the three FBS data files from the constants above into a new temporary folder and
        /// returns its path.
        /// </summary>
        private static string FullFolder() => ImportProgram.NewFolder(("FBServerProjects.xml", Projects), ("FBRoles.xml", Roles), ("FBUsers.xml", Users));

        [Fact]
        public void Help_ListsTheParameters()
        {
            Assert.Contains("/fbsprojectfolder: Directory that stores your FinalBuilder Server data files", Import("/?"));
        }

        [Theory]
        [InlineData("/fbsprojectfolder=/no/such/folder", "/username=admin", "/password=s3cret!", "/fbsProjectFolder parameter was given the value '/no/such/folder' which could not be found")]
        [InlineData("", "/username=admin", "", "No password was provided.")]
        [InlineData("", "/username=admin", "/password=wrong", "Failed to authenticate user.")]
        [InlineData("", "/username=joe", "/password=joe12345", "Only Continua administrators can import settings")]
        [InlineData("/defaultpassword=nodigits", "/username=admin", "/password=s3cret!", "Passwords must contain at least 1 digit.")]
        public void Refusals_StopWithTheirMessageBeforeImporting(string option, string user, string password, string message)
        {
            // When the case supplies its own folder option, that value becomes the folder
            // argument. Otherwise a complete data folder is written, so the refusal comes from the
            // credentials or the default password rather than from missing data.
            var folder = option.StartsWith("/fbsprojectfolder") ? option : "/fbsprojectfolder=" + FullFolder();
            var output = Import(folder, option, user, password);

            Assert.Contains(message, output);
            // The project import stage never starts, and the empty project list shows that nothing
            // was written before the refusal.
            Assert.DoesNotContain("Project Import Start", output);
            Assert.Empty(ImportProgram.Query<IProjectService, string[]>(x => x.GetProjects().Select(p => p.Name).ToArray()));
        }

        [Fact]
        public void FullImport_CreatesProjectsTriggersRolesUsersAndReport()
        {
            var output = Import("/fbsprojectfolder=" + FullFolder(), "/username=admin", "/password=s3cret!");

            Assert.Contains("User Import End", output);
            // P1 becomes the project Products from its group, while P2, whose group is empty, gets
            // a project named after itself.
            Assert.Equal(new[] { "Installer", "Products" }, ImportProgram.Query<IProjectService, string[]>(x => x.GetProjects().Select(p => p.Name).OrderBy(n => n).ToArray()));
            var configs = ImportProgram.Query<IConfigurationService, ConfigurationDTO[]>(x => x.GetConfigurations().ToArray());
            // The slash in App/1 is replaced, giving the configuration name App_1.
            var app = configs.Single(c => c.Name == "App_1");
            var installer = configs.Single(c => c.Name == "Installer");
            Assert.Equal("Products", app.Project.Name);
            // Only three triggers come through: the fourth kind is left out and noted in the
            // report checked at the end.
            Assert.Equal(new[] { "Git main", "Svn trunk", "Nightly" }, app.Triggers.Select(t => t.Name));
            Assert.Equal("CI", app.Triggers[0].OverriddenVariables["Mode"]);
            // The Git and Subversion triggers each add a repository to the configuration, and
            // every repository is expected to be enabled.
            Assert.Equal(2, app.Repositories.Count);
            Assert.All(ImportProgram.Query<IRepositoryService, RepositoryDTO[]>(x => x.GetRepositories(new RepositoryFetchOptions(), false).ToArray()), r => Assert.True(r.Enabled));
            // The space in Build Type is removed, and its newline-separated values become the two
            // option labels in order.
            Assert.Equal(new[] { "Version", "BuildType" }, app.Variables.Select(v => v.Name));
            Assert.Equal(new[] { "Debug", "Release" }, app.Variables[1].OptionListLabels);
            var stage = Assert.Single(app.Stages);
            // The single stage carries the build action, with the project variables passed as
            // items that reference configuration variables, plus gate conditions whose third entry
            // tests stage success.
            Assert.Contains("<FinalBuilderAction", stage.Actions);
            Assert.Contains("<Item>Version=%Configuration.Version%</Item>", stage.Actions);
            Assert.Equal("$Stage.IsSuccessful$", stage.GateConditions[2].Left);
            // The completion trigger is saved once every configuration exists, pointing at App.
            var completion = Assert.Single(installer.Triggers);
            Assert.Equal("Build Completed", completion.PlugIn.Name);
            // The Installer's completion trigger refers to its target by configuration id, so it
            // can only be written after App_1 exists; this checks that it points at App_1.
            Assert.Equal(app.Id.ToString(), completion.PlugIn.Properties.Single(p => p.Name == "ConfigurationID").Value);

            var users = ImportProgram.Query<IMembershipService, string[]>(x => x.GetUsers().Select(u => u.UserName).ToArray());
            // The two seeded users come first, followed by the imported ones in file order.
            Assert.Equal(new[] { "admin", "joe", "jdoe", "bob" }, users);
            var groups = ImportProgram.Query<IMembershipService, GroupDTO[]>(x => x.GetGroups().ToArray());
            // The FBS Administrator role is imported as the group Administrators, which holds the
            // well-known system administrator role instead of a new role.
            Assert.Equal(new[] { "Dev", "Administrators" }, groups.Select(g => g.Name));
            Assert.Equal(WellKnownID.Role.SystemAdministrator, groups[1].Roles.Single().Id);
            var acl = ImportProgram.Query<IMembershipService, AccessControlListEntryDTO[]>(x => x.GetAclEntriesForSecurable(WellKnownID.Application.Securable).ToArray());
            // Each imported group also gets an access control entry on the application securable,
            // in the same order.
            Assert.Equal(new[] { "Dev", "Administrators" }, acl.Select(e => e.SecurityEntity.Name));
            Assert.Contains("<p>'CVS' Trigger was not created in Continua as that repository type is not supported.</p>", File.ReadAllText(Report));
        }

        [Fact]
        public void SecondRun_ReusesWhatTheFirstCreated()
        {
            var folder = FullFolder();
            Import("/fbsprojectfolder=" + folder, "/username=admin", "/password=s3cret!");
            // The second run adds a trailing slash to the same folder, which must still be found;
            // everything it would create already exists.
            var output = Import("/fbsprojectfolder=" + folder + "/", "/username=admin", "/password=s3cret!");

            Assert.Contains("Unable to create configuration 'App_1' as this configuration already exists.", output);
            Assert.Contains("Unable to create new trigger 'After App' as this trigger already exists.", output);
            Assert.Contains("Updated the access control list entry for the group 'Dev'.", output);
            // No "Created new" message appears anywhere, and the counts below show that no
            // repository, configuration or stage was duplicated.
            Assert.DoesNotContain("Created new", output);
            Assert.Equal(2, ImportProgram.Query<IRepositoryService, int>(x => x.GetRepositories(new RepositoryFetchOptions(), false).Count()));
            Assert.Equal(2, ImportProgram.Query<IConfigurationService, int>(x => x.GetConfigurations().Count()));
            Assert.Single(ImportProgram.Query<IConfigurationService, ConfigurationDTO>(x => x.GetConfigurations().First(c => c.Name == "App_1")).Stages);
        }

        [Theory]
        [InlineData("BazaarTrigger", "<Repository>bzr://host/app</Repository>", "4500", "Bazaar", 30, "RepositoryURL=bzr://host/app")]
        [InlineData("FileTrigger", "<Path>/src/app</Path><Recurse>true</Recurse>", "20000", "File System", 300, "DirectoryPath=/src/app")]
        [InlineData("GitTrigger", "<RemoteRepository>https://example.org/a.git</RemoteRepository>", "45000", "Git", 1800, "Branch=AllBranches")]
        [InlineData("MercurialTrigger", "<RemoteLocation/><Repository>/hg/app</Repository><IsRemoteBranch>true</IsRemoteBranch><RemoteBranch>stable</RemoteBranch>", "10000", "Mercurial", 60, "DefaultBranch=stable")]
        [InlineData("PerforceTrigger", "<Username>p4</Username><UseTicketBasedAuthentication>True</UseTicketBasedAuthentication>", "0", "Perforce", 1800, "Server=SetServer:SetPort")]
        [InlineData("SubversionTrigger", "<SvnPath>svn.example.org/a</SvnPath><Username>u</Username>", "1", "Subversion", 30, "RepositoryURL=svn://svn.example.org/a")]
        [InlineData("VsTsTrigger", "<ServerName>tfs</ServerName><Username>u</Username><SourceControlPath>$/App</SourceControlPath>", "30001", "Team Foundation Server", 1800, "Version=TFS2010")]
        public void RepositoryTriggers_MapToTheirRepositoryTypeAndPollingStep(string type, string elements, string polling, string plugIn, int interval, string property)
        {
            // Single quotes around the type attribute are valid XML, so this string needs no
            // doubled quotes.
            var projects = "<ArrayOfProjectDef " + Xsi + "><ProjectDef><ProjectID>P</ProjectID><Name>Lib</Name><Group/><Description/><PollingInterval>60000</PollingInterval>"
                + "<Triggers><TriggerDef xsi:type='" + type + "'><Name>Source</Name><Description/><Active>true</Active><PollingInterval>" + polling
                + "</PollingInterval><TriggerDelay>5</TriggerDelay>" + elements + "</TriggerDef></Triggers></ProjectDef></ArrayOfProjectDef>";
            Import("/fbsprojectfolder=" + ImportProgram.NewFolder(("FBServerProjects.xml", projects)), "/username=admin", "/password=s3cret!");

            var repository = Assert.Single(ImportProgram.Query<IRepositoryService, RepositoryDTO[]>(x => x.GetRepositories(new RepositoryFetchOptions(), false).ToArray()));
            Assert.Equal(plugIn, repository.PlugIn.Name);
            Assert.Equal(interval, repository.Interval);
            Assert.Contains(property, repository.PlugIn.Properties.Select(p => p.Name + "=" + p.Value));
            var trigger = Assert.Single(ImportProgram.Query<IConfigurationService, ConfigurationDTO>(x => x.GetConfigurations().Single()).Triggers);
            // The trigger is tied to the new repository through its RepositoryId property.
            Assert.Equal(repository.Id.ToString(), trigger.PlugIn.Properties.Single(p => p.Name == "RepositoryId").Value);
        }

        /// <summary>
        /// The permission names are joined into one role and the results are compared in order. The
        /// third case shows that an unknown name is dropped while the others still map.
        /// </summary>
        [Theory]
        [InlineData("ViewProjects", "Projects.View Configurations.View Builds.*")]
        [InlineData("CreateUsers AssignRoles", "Administration.Administrator")]
        [InlineData("ModifyProjects StartProjects Unknown", "Projects.Edit Configurations.Edit Projects.View")]
        public void RolePermissions_MapToServerPermissions(string permissions, string expected)
        {
            // Splits the space-separated list into one Permission element each.
            var roles = "<ArrayOfRole><Role><Name>R</Name><Description/><Permissions>" + string.Concat(permissions.Split(' ').Select(p => "<Permission>" + p + "</Permission>")) + "</Permissions></Role></ArrayOfRole>";
            Import("/fbsprojectfolder=" + ImportProgram.NewFolder(("FBRoles.xml", roles)), "/username=admin", "/password=s3cret!");

            var role = ImportProgram.Query<IMembershipService, RoleDTO>(x => x.GetRoles().Single(r => r.Name == "R"));
            Assert.Equal(expected.Split(' '), role.Permissions);
        }

        [Fact]
        public void Roles_OneThatExistsInAnotherCaseIsKeptAndTheNextIsStillCreated()
        {
            // SYSTEM ADMINISTRATOR matches the seeded System Administrator only when case is
            // ignored. The import reports it as existing, keeps the seeded name and goes on to
            // create QA.
            var roles = "<ArrayOfRole><Role><Name>SYSTEM ADMINISTRATOR</Name><Description/><Permissions><Permission>CreateUsers</Permission></Permissions></Role>"
                + "<Role><Name>QA</Name><Description/><Permissions><Permission>ViewProjects</Permission></Permissions></Role></ArrayOfRole>";
            var output = Import("/fbsprojectfolder=" + ImportProgram.NewFolder(("FBRoles.xml", roles)), "/username=admin", "/password=s3cret!");

            Assert.Contains("Unable to create new role 'SYSTEM ADMINISTRATOR' as this role already exists.", output);
            Assert.Equal(new[] { "System Administrator", "QA" }, ImportProgram.Query<IMembershipService, string[]>(x => x.GetRoles().Select(r => r.Name).ToArray()));
        }

        [Theory]
        [InlineData(0, "jdoe bob")]
        [InlineData(1, "bob@CORP")]
        [InlineData(2, "jdoe bob@CORP")]
        public void Users_AreCreatedAsTheAuthenticationModeAllows(int authMode, string expected)
        {
            // Inserts an AuthMode entry into the seed just before PasswordPolicy, so the server
            // started here reports the authentication mode under test.
            using (new StandInServer(State.Replace("\"PasswordPolicy\"", "\"AuthMode\": " + authMode + ", \"PasswordPolicy\"")))
            {
                // Only the roles and users files are written, with no projects file.
                Import("/fbsprojectfolder=" + ImportProgram.NewFolder(("FBRoles.xml", Roles), ("FBUsers.xml", Users)), "/username=admin", "/password=s3cret!");

                // Skip(2) drops the two seeded users so that only imported ones are compared.
                var users = ImportProgram.Query<IMembershipService, UserDTO[]>(x => x.GetUsers().Skip(2).ToArray());
                // Mode 0 creates both users by plain name, mode 1 only the domain user as
                // bob@CORP, and mode 2 both.
                Assert.Equal(expected.Split(' '), users.Select(u => u.UserName));
                // A user is expected to be an LDAP user exactly when its name carries the @domain
                // suffix.
                Assert.Equal(expected.Split(' ').Select(u => u.Contains('@')), users.Select(u => u.IsLdapUser));
            }
        }
    }
}
