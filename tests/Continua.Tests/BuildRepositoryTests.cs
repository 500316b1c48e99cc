/*
 * Exercises the repository plug-in, source repository, user mapping, changeset, issue connector
 * and import cmdlets through scripts that Run prefixes with Connect. State seeds fixed ids so
 * scripts can address the shared repository and a changeset directly. Later Run calls within a
 * test see the server changes and runspace variables left by earlier ones. The import tests build
 * export XML from the Project and Variable helpers, and Import writes that XML to a temporary
 * folder and runs Import-FBSProjects there. The assertions then read back the created projects,
 * configurations, repositories and variables, together with the log the cmdlet wrote.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Continua.Tests
{
    /// <summary>
    /// The repository, changeset, issue connector and import cmdlets of Continua.Powershell.Build in a runspace with both
    /// modules imported, against the stand-in server.
    /// </summary>
    public class BuildRepositoryTests : IDisposable
    {
        /// <summary>
        /// Belongs to the dev user in State, which is the author of the first changeset only.
        /// </summary>
        private const string UserId = "6f1b1ad8-5d3c-4a57-9a51-6f0d3c1e0001";
        /// <summary>
        /// Id of the seeded repository Shared, which has no project; the tests show it listed for
        /// every project and as the only global repository.
        /// </summary>
        private const string SharedId = "6f1b1ad8-5d3c-4a57-9a51-6f0d3c1e0002";
        /// <summary>
        /// Id of the first changeset, so Get-Changeset -Id can be checked against a known revision.
        /// </summary>
        private const string ChangesetId = "6f1b1ad8-5d3c-4a57-9a51-6f0d3c1e0003";

        /// <summary>
        /// Seed: a second non-administrator user, ten repository plug-ins in three categories, one
        /// Shared Git repository, and two changesets on it. Only the first changeset carries a
        /// user. Plug-ins and changesets come back from the cmdlets in the order written here.
        /// </summary>
        private const string State = @"{
            ""Users"": [ { ""UserName"": ""admin"", ""Password"": ""s3cret!"" }, { ""Id"": """ + UserId + @""", ""UserName"": ""dev"", ""Password"": ""s3cret!"" } ],
            ""Administrators"": [ ""admin"" ],
            ""Projects"": [ { ""Name"": ""Alpha"", ""Slug"": ""alpha"" }, { ""Name"": ""Beta"", ""Slug"": ""beta"" } ],
            ""RepositoryPlugIns"": [
                { ""Name"": ""Git"", ""Category"": ""Distributed"", ""Properties"": [ ""RepositoryURL"", ""Password"" ] },
                { ""Name"": ""Mercurial"", ""Category"": ""Distributed"", ""Properties"": [ ""SourcePath"" ] },
                { ""Name"": ""Bazaar"", ""Category"": ""Distributed"", ""Properties"": [ ""RepositoryURL"", ""Password"" ] },
                { ""Name"": ""Subversion"", ""Category"": ""Centralised"", ""Properties"": [ ""RepositoryUrl"", ""UserName"", ""Password"" ] },
                { ""Name"": ""Accurev"", ""Category"": ""Centralised"" }, { ""Name"": ""Perforce"", ""Category"": ""Centralised"" },
                { ""Name"": ""Surround SCM"", ""Category"": ""Centralised"" }, { ""Name"": ""Team Foundation Server"", ""Category"": ""Centralised"" },
                { ""Name"": ""Vault"", ""Category"": ""Centralised"" }, { ""Name"": ""File System"", ""Category"": ""Local"" } ],
            ""Repositories"": [ { ""Id"": """ + SharedId + @""", ""Name"": ""Shared"", ""PlugIn"": { ""Name"": ""Git"", ""Properties"": [] } } ],
            ""Changesets"": [
                { ""Id"": """ + ChangesetId + @""", ""RepositoryId"": """ + SharedId + @""", ""UserId"": """ + UserId + @""", ""Revision"": ""a1"", ""Comment"": ""first"" },
                { ""RepositoryId"": """ + SharedId + @""", ""Revision"": ""b2"", ""Comment"": ""second"" } ] }";

        /// <summary>
        /// Every Run reconnects as the administrator from State.
        /// </summary>
        private const string Connect = "$c = Connect-Service localhost (New-Object System.Net.NetworkCredential('admin', 's3cret!')); ";

        /// <summary>
        /// One server per test instance, so every test starts from State.
        /// </summary>
        private readonly StandInServer _server = new StandInServer(State);
        private readonly PowerShellSession _session = new PowerShellSession(importBuildModule: true);

        public void Dispose()
        {
            _session.Dispose();
            _server.Dispose();
        }

        private PowerShellSession.Result Run(string script) => _session.Run(Connect + script);

        [Fact]
        public void GetRepositoryPlugIn_FiltersByNameAndCategory()
        {
            // The Name wildcard 'g*' matches only Git among the plug-ins.
            Assert.Equal(new object[] { "Git" }, Run("$c | Get-RepositoryPlugIn -Name 'g*' | ForEach-Object Name").Output);
            // Category matching ignores case, and the three distributed plug-ins keep their seed
            // order.
            Assert.Equal(new object[] { "Git", "Mercurial", "Bazaar" }, Run("$c | Get-RepositoryPlugIn -Category 'DISTRIB*' | ForEach-Object Name").Output);
            // Name and Category must both match: Git is Distributed, so asking for Local returns
            // nothing and writes no error.
            Assert.Empty(Run("$c | Get-RepositoryPlugIn -Name 'git' -Category 'Local'").Output);
        }

        [Fact]
        public void SourceRepositories_NewGetUpdateRemove()
        {
            // Creates App in project Alpha; the hashtable key becomes the first plug-in property,
            // printed next to the project name.
            var created = Run("$p = $c | Get-Project -ProjectName Alpha; $c | New-SourceRepository -Name App -RepositoryType Git -RepositoryProperties @{ RepositoryURL = 'https://example.org/app.git' } -Project $p "
                + "| ForEach-Object { \"$($_.Name)|$($_.Project.Name)|$($_.PlugIn.Properties[0].Name)=$($_.PlugIn.Properties[0].Value)\" }");
            Assert.Empty(created.Errors);
            Assert.Equal(new object[] { "App|Alpha|RepositoryURL=https://example.org/app.git" }, created.Output);
            // A misspelt repository type is refused with one error that quotes it.
            Assert.Equal("There is no repository type 'Gti'.", Assert.Single(Run("$c | New-SourceRepository -Name Other -RepositoryType Gti -RepositoryProperties @{ RepositoryURL = 'x' }").Errors));

            // Without filters, seeded repositories are listed before created ones.
            Assert.Equal(new object[] { "Shared", "App" }, Run("$c | Get-SourceRepository | ForEach-Object Name").Output);
            // A project filter still includes Shared, which has no project, so Alpha sees both and
            // Beta sees only Shared.
            Assert.Equal(new object[] { "Shared", "App" }, Run("$c | Get-SourceRepository -Project ($c | Get-Project -ProjectName Alpha) | ForEach-Object Name").Output);
            Assert.Equal(new object[] { "Shared" }, Run("$c | Get-SourceRepository -Project ($c | Get-Project -ProjectName Beta) | ForEach-Object Name").Output);
            // -GlobalRepositories leaves out App because it belongs to Alpha.
            Assert.Equal(new object[] { "Shared" }, Run("$c | Get-SourceRepository -GlobalRepositories | ForEach-Object Name").Output);
            // 'a*' matches App without regard to case, but not Shared.
            Assert.Equal(new object[] { "App" }, Run("$c | Get-SourceRepository -Name 'a*' | ForEach-Object Name").Output);

            // Only the properties are replaced: the plug-in stays Git and its first property now
            // holds the new URL.
            var updated = Run("$r = $c | Get-SourceRepository -Name App; $c | Update-SourceRepository -Repository $r -RepositoryProperties @{ RepositoryURL = 'https://example.org/new.git' } | Out-Null; "
                + "$c | Get-SourceRepository -Name App | ForEach-Object { \"$($_.PlugIn.Name):$($_.PlugIn.Properties[0].Value)\" }");
            Assert.Equal(new object[] { "Git:https://example.org/new.git" }, updated.Output);

            // Removal works by object and by Id; after both calls no repository is left.
            Assert.Empty(Run("$c | Remove-SourceRepository -Repository ($c | Get-SourceRepository -Name App)").Errors);
            Assert.Empty(Run($"$c | Remove-SourceRepository -RepositoryId {SharedId}").Errors);
            Assert.Empty(Run("$c | Get-SourceRepository").Output);
            // Removing the same Id again fails with one error because the repository is gone.
            Assert.Equal("The repository does not exist.", Assert.Single(Run($"$c | Remove-SourceRepository -RepositoryId {SharedId}").Errors));
        }

        [Fact]
        public void RepositoryUserMappings_AddThenGet()
        {
            // Maps a repository user name to Shared; the returned mapping carries the name and its
            // repository.
            var added = Run("$c | Add-RepositoryUserMapping -UserName jdoe -Repository ($c | Get-SourceRepository -Name Shared) | ForEach-Object { \"$($_.Username)@$($_.Repository.Name)\" }");
            Assert.Equal(new object[] { "jdoe@Shared" }, added.Output);
            // A second mapping whose result is not checked, so the filters below have something to
            // exclude.
            Run("$c | Add-RepositoryUserMapping -UserName ann -Repository ($c | Get-SourceRepository -Name Shared)");

            // Both filters are case-insensitive wildcards: 'J*' keeps only the first mapping, and
            // 'sh*' matches Shared.
            Assert.Equal(new object[] { "jdoe" }, Run("$c | Get-RepositoryUserMapping -UserName 'J*' -RepositoryName 'sh*' | ForEach-Object Username").Output);
            // Unfiltered, mappings come back in the order they were added.
            Assert.Equal(new object[] { "jdoe", "ann" }, Run("$c | Get-RepositoryUserMapping | ForEach-Object Username").Output);
            // Mappings collide without regard to case, and the error quotes the name as typed.
            Assert.Equal("User 'JDOE' is already mapped to 'Shared'.", Assert.Single(Run("$c | Add-RepositoryUserMapping -UserName JDOE -Repository ($c | Get-SourceRepository -Name Shared)").Errors));
        }

        [Fact]
        public void GetChangeset_ByRepositoryUserAndId()
        {
            // Both seeded changesets are on Shared and come back in seed order.
            Assert.Equal(new object[] { "a1", "b2" }, Run("$c | Get-Changeset -Repository ($c | Get-SourceRepository -Name Shared) | ForEach-Object Revision").Output);
            // Filtering by user keeps only the changeset whose UserId is the dev user's id.
            Assert.Equal(new object[] { "first" }, Run("$c | Get-Changeset -User ($c | Get-User -UserName dev) | ForEach-Object Comment").Output);
            Assert.Equal(new object[] { "a1" }, Run($"$c | Get-Changeset -Id {ChangesetId} | ForEach-Object Revision").Output);
            // An unknown Id returns nothing and writes no error either.
            var unknown = Run($"$c | Get-Changeset -Id {Guid.NewGuid()}");
            Assert.Empty(unknown.Output);
            Assert.Empty(unknown.Errors);
        }

        [Fact]
        public void IssueConnectors_NewGetUpdateRename()
        {
            // A ServerURL without the {id} tag yields exactly this warning; the doubled backslash
            // in the C# literal is a single backslash in the script.
            Assert.Equal(new[] { "ServerUrl must contain the {id} tag." }, Run("$c | New-IssueConnector -Name Jira -ServerURL 'https://jira.example.org/browse/' -Regex 'APP-\\d+'").Warnings);
            var created = Run("$c | New-IssueConnector -Name Jira -ServerURL 'https://jira.example.org/browse/{id}' -Regex 'APP-\\d+' | ForEach-Object ServerURL");
            Assert.Equal(new object[] { "https://jira.example.org/browse/{id}" }, created.Output);
            // A second connector, so the filters and listings below have something to leave out.
            Run("$c | New-IssueConnector -Name Tracker -ServerURL 'https://tracker.example.org/{id}' -Regex '#\\d+'");

            // The Name wildcard ignores case and matches only Jira.
            Assert.Equal(new object[] { "Jira" }, Run("$c | Get-IssueConnector -Name 'j*' | ForEach-Object Name").Output);
            // -Name finds the connector without regard to case and keeps its stored name while the
            // URL changes; the listing stays in creation order.
            var updated = Run("$c | Update-IssueConnector -Name jira -ServerURL 'https://issues.example.org/{id}' -Regex 'APP-\\d+' | Out-Null; $c | Get-IssueConnector | ForEach-Object { \"$($_.Name)=$($_.ServerURL)\" }");
            Assert.Equal(new object[] { "Jira=https://issues.example.org/{id}", "Tracker=https://tracker.example.org/{id}" }, updated.Output);
            // -OldName and -NewName rename the connector and replace URL and Regex in one call;
            // the stored Regex holds a single backslash.
            var renamed = Run("$c | Update-IssueConnector -OldName jira -NewName Bugs -ServerURL 'https://bugs.example.org/{id}' -Regex 'BUG-\\d+' | Out-Null; $c | Get-IssueConnector | ForEach-Object { \"$($_.Name)=$($_.ServerURL)=$($_.Regex)\" }");
            Assert.Equal(new object[] { "Bugs=https://bugs.example.org/{id}=BUG-\\d+", "Tracker=https://tracker.example.org/{id}=#\\d+" }, renamed.Output);
            // Renaming an unknown connector gives one error naming it.
            Assert.Equal("Issue connector 'Nope' does not exist.", Assert.Single(Run("$c | Update-IssueConnector -OldName Nope -NewName X -ServerURL 'x/{id}' -Regex 'x'").Errors));
        }

        /// <summary>
        /// Shared by both projects in the import test; its LocalRepository becomes the repository
        /// URL, and the space in its name is dropped from the repository name.
        /// </summary>
        private const string GitTrigger = @"<TriggerDef xsi:type=""GitTrigger""><Name>Git main</Name><Description>app</Description><Active>true</Active><LocalRepository>/src/app</LocalRepository></TriggerDef>";

        [Fact]
        public void ImportFBSProjects_CreatesProjectsConfigurationsRepositoriesAndVariables()
        {
            // Two export projects with the same name App: one in group Web with Git, Subversion,
            // time and script triggers plus two variables, and one in group Tools with the same
            // Git trigger and one variable. The group becomes the project and the export name
            // becomes its configuration.
            var export = Project("App", "Web", GitTrigger
                    + @"<TriggerDef xsi:type=""SubversionTrigger""><Name>Svn trunk</Name><Description/><Active>true</Active><SvnPath>svn://svn/trunk</SvnPath><Username>ann</Username></TriggerDef>"
                    + @"<TriggerDef xsi:type=""TimeTrigger""><Name>Nightly</Name><Description/><Active>true</Active><Properties><Property><PropertyName>Frequency</PropertyName><Value>0</Value></Property></Properties></TriggerDef>"
                    + @"<TriggerDef xsi:type=""ScriptBasedTrigger""><Name>Script</Name><Description/><Active>true</Active></TriggerDef>",
                    Variable("Version", "1.0", "<Prompt><PromptType>Text</PromptType></Prompt>") + Variable("Channel", "beta", ""))
                + Project("App", "Tools", GitTrigger, Variable("Version", "2.0", ""));
            // Import returns the script result and the text of the log written during the run.
            var (result, log) = Import(export);
            Assert.Empty(result.Errors);

            // The groups Web and Tools are added after the seeded projects.
            Assert.Equal(new object[] { "Alpha", "Beta", "Web", "Tools" }, Run("$c | Get-Project | ForEach-Object Name").Output);
            // Each project gets its own configuration of the same name; a second run reuses both.
            const string listConfigurations = "'Web', 'Tools' | ForEach-Object { $c | Get-Configuration -ProjectName $_ } | ForEach-Object { \"$($_.Name):$($_.Repositories.Name -join ','):$(($_.Variables | ForEach-Object { \"$($_.Name)=$($_.Value):$($_.ElementType)\" }) -join ',')\" }";
            // Per configuration: repositories come only from repository triggers, with spaces
            // removed from trigger names ('Git main' becomes Gitmain). Variables keep their
            // values, and a variable without a prompt still gets ElementType Text.
            var expected = new object[] { "App:Gitmain,Svntrunk:Version=1.0:Text,Channel=beta:Text", "App:Gitmain:Version=2.0:Text" };
            Assert.Equal(expected, Run(listConfigurations).Output);
            // Gitmain is created once and shared by both configurations, so three repositories
            // exist in total.
            Assert.Equal(new object[] { "Shared", "Gitmain", "Svntrunk" }, Run("$c | Get-SourceRepository | ForEach-Object Name").Output);

            // The log brackets the run with start and end markers and records each creation and
            // the skipped duplicate repository.
            Assert.Contains("Import Start: ", log);
            Assert.Contains("Created project 'Web'.", log);
            Assert.Contains("Created new source repository 'Gitmain' of repository type 'Git'", log);
            Assert.Contains("Unable to create new source repository 'Gitmain' as this repository already exists.", log);
            Assert.Contains("Variable 'Version' was created for Config 'App'", log);
            Assert.Contains("Import End: ", log);
            // Importing the same export again must neither fail nor change what listConfigurations
            // reports.
            Assert.Empty(Import(export).Result.Errors);
            Assert.Equal(expected, Run(listConfigurations).Output);
        }

        /// <summary>
        /// Each row gives a trigger type and its XML elements, with the plug-in and the Name=Value
        /// properties, in plug-in order, that the imported repository should end up with. Elements
        /// without a counterpart, such as the Git RemoteRepository, are dropped. Types that take a
        /// password get the same fixed Password value.
        /// </summary>
        [Theory]
        [InlineData("AccurevTrigger", "<Server>ac:5050</Server><Username>ann</Username><Depot>main</Depot><Stream>dev</Stream>", "Accurev", "Server=ac:5050;UserName=ann;Password=temp123;Depot=main;Stream=dev")]
        [InlineData("BazaarTrigger", "<Repository>bzr://bzr/app</Repository>", "Bazaar", "RepositoryURL=bzr://bzr/app;Password=temp123")]
        [InlineData("FileTrigger", "<Path>/srv/drop</Path><Recurse>true</Recurse>", "File System", "DirectoryPath=/srv/drop;Recursive=true")]
        [InlineData("GitTrigger", "<LocalRepository>/src/app</LocalRepository><RemoteRepository>https://git/app</RemoteRepository>", "Git", "RepositoryURL=/src/app;Password=temp123")]
        [InlineData("MercurialTrigger", "<Repository>https://hg/app</Repository>", "Mercurial", "SourcePath=https://hg/app")]
        [InlineData("PerforceTrigger", "<Server>p4:1666</Server><Username>ann</Username>", "Perforce", "Server=p4:1666;UserName=ann;Password=temp123")]
        [InlineData("SubversionTrigger", "<SvnPath>svn://svn/trunk</SvnPath><Username>ann</Username>", "Subversion", "RepositoryUrl=svn://svn/trunk;UserName=ann;Password=temp123")]
        [InlineData("SurroundTrigger", "<Repository>app</Repository><Recursive>true</Recursive><Branch>main</Branch><SurroundServer>sscm</SurroundServer><SurroundPort>4900</SurroundPort><Username>ann</Username>",
            "Surround SCM", "Repository=app;Recursive=true;Branch=main;Server=sscm;ServerPort=4900;Username=ann;Password=temp123")]
        [InlineData("VsTsTrigger", "<ServerName>http://tfs:8080</ServerName><Username>ann</Username><SourceControlPath>$/App</SourceControlPath><Recursive>false</Recursive>",
            "Team Foundation Server", "Server=http://tfs:8080;UserName=ann;Password=temp123;RepoPath=$/App;Recursive=false")]
        [InlineData("VaultTrigger", "<Host>vault</Host><UseSSL>true</UseSSL><Username>ann</Username><Repository>main</Repository><RepositoryPath>$/app</RepositoryPath>",
            "Vault", "Host=vault;EnableSSL=true;UserName=ann;Password=temp123;Repository=main;RepoPath=$/app")]
        public void ImportFBSProjects_MapsEachRepositoryTrigger(string type, string elements, string plugIn, string properties)
        {
            // The trigger is named Repo so the imported repository can be found by that name.
            var trigger = $@"<TriggerDef xsi:type=""{type}""><Name>Repo</Name><Description/><Active>true</Active>{elements}</TriggerDef>";
            // The project has an empty group and no variables, so only the trigger shapes the
            // result.
            Assert.Empty(Import(Project("App", "", trigger, "")).Result.Errors);
            // Prints the plug-in name and its properties as Name=Value pairs joined by ';'.
            var repository = Run("$c | Get-SourceRepository -Name Repo | ForEach-Object { $_.PlugIn.Name + '|' + (($_.PlugIn.Properties | ForEach-Object { $_.Name + '=' + $_.Value }) -join ';') }");
            Assert.Equal(new object[] { plugIn + "|" + properties }, repository.Output);
        }

        /// <summary>
        /// Each export prompt type maps to a server prompt type: DropDownList to NameValue,
        /// CheckBox to Boolean and CheckBoxList to MultipleChoice. Newline-separated Values become
        /// the option labels.
        /// </summary>
        [Theory]
        [InlineData("Password", "", "Password:")]
        [InlineData("Text", "", "Text:")]
        [InlineData("Memo", "", "Memo:")]
        [InlineData("DropDownList", "Debug\nRelease", "NameValue:Debug,Release")]
        [InlineData("CheckBox", "", "Boolean:")]
        [InlineData("CheckBoxList", "x86\nx64", "MultipleChoice:x86,x64")]
        public void ImportFBSProjects_MapsEachPromptType(string promptType, string values, string expected)
        {
            // Values is inserted as raw text, so the newline in a row separates the options.
            var prompt = $"<Prompt><PromptType>{promptType}</PromptType><Values>{values}</Values></Prompt>";
            // With an empty group the project takes the export name, which is why the variable is
            // looked up under project App.
            Assert.Empty(Import(Project("App", "", "", Variable("Choice", "", prompt))).Result.Errors);
            var variable = Run("$c | Get-Configuration -ProjectName App | ForEach-Object Variables | ForEach-Object { \"$($_.PromptType):$($_.OptionListLabels -join ',')\" }");
            Assert.Equal(new object[] { expected }, variable.Output);
        }

        /// <summary>
        /// Builds one ProjectDef; name and group feed the configuration and project names, and
        /// triggers and variables are inserted as raw XML.
        /// </summary>
        private static string Project(string name, string group, string triggers, string variables) =>
            $"<ProjectDef><Name>{name}</Name><Group>{group}</Group><Description>{name} builds</Description><Triggers>{triggers}</Triggers><VariablesToSet>{variables}</VariablesToSet></ProjectDef>";

        /// <summary>
        /// Builds one VariableDef; prompt is raw XML and may be empty, as it is for variables
        /// without a prompt.
        /// </summary>
        private static string Variable(string name, string value, string prompt) =>
            $"<VariableDef><Name>{name}</Name><Value>{value}</Value>{prompt}</VariableDef>";

        /// <summary>
        /// Runs Import-FBSProjects on the export in a working folder that holds the folder of the
        /// cmdlet's fixed log path, and returns the log it wrote there.
        /// </summary>
        private (PowerShellSession.Result Result, string Log) Import(string projectDefs)
        {
            // A fresh temporary folder per call keeps the export and log of one import apart from
            // those of the next.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var previous = Environment.CurrentDirectory;
            try
            {
                // Created before the import, under the working folder, and read back through the
                // same combined path once the cmdlet has written its log.
                Directory.CreateDirectory(Path.Combine(folder, "C:/ProgramData/RentaRel/FBServer7"));
                var export = Path.Combine(folder, "FBServerProjects.xml");
                // Wraps the ProjectDefs in the root element and declares the xsi prefix that the
                // xsi:type attributes on TriggerDef need.
                File.WriteAllText(export, $@"<?xml version=""1.0"" encoding=""utf-8""?><ArrayOfProjectDef xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">{projectDefs}</ArrayOfProjectDef>");
                // The import runs with the temporary folder as working directory; finally restores
                // the previous one even when the run or the log read throws.
                Environment.CurrentDirectory = folder;
                // The script builds an XPathDocument from the file path and passes it as -Doc.
                var result = Run($"$c | Import-FBSProjects -Doc (New-Object System.Xml.XPath.XPathDocument '{export}')");
                // The log is read before finally deletes the folder.
                return (result, File.ReadAllText(Path.Combine(folder, "C:/ProgramData/RentaRel/FBServer7/ImportLog.txt")));
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                // Deletes the folder recursively, the export and log included.
                Directory.Delete(folder, true);
            }
        }
    }
}
