using System;
using System.IO;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Xunit;

namespace Continua.Tests
{
    /// <summary>
    /// ImportJenkins (on the Continua.Import library) run on Jenkins home folders the tests write.
    /// </summary>
    public class ImportJenkinsTests : IDisposable
    {
        /// <summary>
        /// Seed with one administrator, one non-administrator user and four repository plug-ins,
        /// but no password policy or authentication mode.
        /// </summary>
        private const string State = @"{ ""Users"": [ { ""UserName"": ""admin"", ""Password"": ""s3cret!"" }, { ""UserName"": ""joe"", ""Password"": ""joe12345"" } ],
            ""Administrators"": [ ""admin"" ], ""RepositoryPlugIns"": [ { ""Name"": ""Subversion"" }, { ""Name"": ""Git"" }, { ""Name"": ""Mercurial"" }, { ""Name"": ""Perforce"" } ] }";

        /// <summary>
        /// Job with a text parameter and a password parameter, one Subversion location, a timer
        /// trigger and one batch step.
        /// </summary>
        private const string Web = @"<project><description>Web site</description><disabled>false</disabled>
 <properties><hudson.model.ParametersDefinitionProperty><parameterDefinitions>
  <hudson.model.StringParameterDefinition><name>Ver</name><description>version</description><defaultValue>1.0</defaultValue></hudson.model.StringParameterDefinition>
  <hudson.model.PasswordParameterDefinition><name>Secret</name><description/><defaultValue>hidden</defaultValue></hudson.model.PasswordParameterDefinition>
 </parameterDefinitions></hudson.model.ParametersDefinitionProperty></properties>
 <scm class='hudson.scm.SubversionSCM'><locations><l><remote>https://svn.example.org/web</remote></l></locations></scm>
 <triggers><hudson.triggers.TimerTrigger><spec>H 2 * * *</spec></hudson.triggers.TimerTrigger></triggers>
 <builders><hudson.tasks.BatchFile><command>build.bat release</command></hudson.tasks.BatchFile></builders></project>";

        /// <summary>
        /// Job with two Git remotes and a branch, a polling trigger, and an Ant step with
        /// newline-separated targets followed by an MSBuild step.
        /// </summary>
        private const string Lib = @"<project><description>Library</description><disabled>false</disabled>
 <scm class='hudson.plugins.git.GitSCM'><userRemoteConfigs>
   <r><name>origin</name><url>https://example.org/lib.git</url></r><r><name>upstream</name><url>https://example.org/up/lib.git</url></r></userRemoteConfigs>
  <branches><hudson.plugins.git.BranchSpec><name>develop</name></hudson.plugins.git.BranchSpec></branches></scm>
 <triggers><hudson.triggers.SCMTrigger><spec>H/5 * * * *</spec></hudson.triggers.SCMTrigger></triggers>
 <builders><hudson.tasks.Ant><targets>clean
dist</targets><buildFile>build.xml</buildFile></hudson.tasks.Ant>
  <hudson.plugins.msbuild.MsBuildBuilder><msBuildFile>Lib.sln</msBuildFile><cmdLineArgs>/t:Build</cmdLineArgs></hudson.plugins.msbuild.MsBuildBuilder></builders></project>";

        /// <summary>
        /// Disabled job with only a Mercurial source and no builders.
        /// </summary>
        private const string Old = @"<project><description>Old</description><disabled>true</disabled>
 <scm class='hudson.plugins.mercurial.MercurialSCM'><source>https://hg.example.org/old</source><branch>stable</branch></scm></project>";

        private readonly StandInServer _server = new StandInServer(State);

        public void Dispose() => _server.Dispose();

        private static string Import(params string[] args) => ImportProgram.Run("ImportJenkins", "ImportJenkins", args);

        /// <summary>
        /// Writes each job's config under jobs/&lt;job&gt;/config.xml in a new temporary home
        /// folder and runs the import as the seeded administrator.
        /// </summary>
        private static string ImportJobs(params (string Job, string Config)[] jobs) =>
            Import("/jenkinsfolder=" + ImportProgram.NewFolder(jobs.Select(j => ("jobs/" + j.Job + "/config.xml", j.Config)).ToArray()), "/username=admin", "/password=s3cret!");

        /// <summary>
        /// Sorted by name so that results have a fixed order whatever the creation order.
        /// </summary>
        private static ConfigurationDTO[] Configurations() => ImportProgram.Query<IConfigurationService, ConfigurationDTO[]>(x => x.GetConfigurations().OrderBy(c => c.Name).ToArray());

        private static RepositoryDTO[] Repositories() => ImportProgram.Query<IRepositoryService, RepositoryDTO[]>(x => x.GetRepositories(new RepositoryFetchOptions(), false).ToArray());

        [Theory]
        [InlineData("/?", "", "", "/jenkinsfolder: The home directory of Jenkins.")]
        [InlineData("/jenkinsfolder=/no/such/home", "/username=admin", "/password=s3cret!", "/jenkinsFolder parameter was given the value '/no/such/home' which could not be found")]
        [InlineData("", "", "/password=s3cret!", "No username was provided.")]
        [InlineData("", "/username=admin", "/password=wrong", "Failed to authenticate user.")]
        [InlineData("", "/username=joe", "/password=joe12345", "Only Continua administrators can import settings")]
        public void HelpAndRefusals_StopWithTheirMessage(string option, string user, string password, string message)
        {
            // A valid Web job is always present, so each refusal comes from the option or the
            // credentials; the help case passes /? with no credentials.
            var output = Import("/jenkinsfolder=" + ImportProgram.NewFolder(("jobs/Web/config.xml", Web)), option, user, password);

            Assert.Contains(message, output);
            Assert.DoesNotContain("Project Import Start", output);
            Assert.Empty(Configurations());
        }

        [Fact]
        public void Home_EachJobBecomesAProjectAndConfiguration()
        {
            var output = ImportJobs(("Web", Web), ("Lib", Lib), ("Old", Old));

            Assert.Contains("Project Import End", output);
            var configs = Configurations();
            Assert.Equal(new[] { "Lib", "Old", "Web" }, configs.Select(c => c.Name));
            Assert.Equal(new[] { "Lib", "Old", "Web" }, ImportProgram.Query<IProjectService, string[]>(x => x.GetProjects().Select(p => p.Name).OrderBy(n => n).ToArray()));
            var (lib, old, web) = (configs[0], configs[1], configs[2]);
            // The disabled job's configuration is still created, but disabled.
            Assert.False(old.Enabled);
            // The password parameter's default is not copied; a fixed value is expected instead.
            Assert.Equal(new[] { "Ver=1.0", "Secret=Temp123" }, web.Variables.Select(v => v.Name + "=" + v.Value));
            Assert.Contains("<Command>build.bat release</Command>", web.Stages.Single().Actions);
            // The timer spec becomes a trigger using the Daily plug-in.
            Assert.Equal("Daily", web.Triggers.Single().PlugIn.Name);
            Assert.Equal(new[] { "origin", "upstream" }, lib.Repositories.Select(r => r.Name));
            // (?s) lets . cross newlines; the Ant targets are split on the newline, and the
            // MSBuild /t:Build becomes its Targets.
            Assert.Matches("(?s)<AntAction .*<Item>dist</Item>.*<MSBuildAction .*<Targets>Build</Targets>", lib.Stages.Single().Actions);
            // The polling trigger is expanded into one trigger per repository, each named after
            // its remote.
            Assert.Equal(new[] { "Trigger for 'origin'", "Trigger for 'upstream'" }, lib.Triggers.Select(t => t.Name));
            // A repository without a remote name is named from the source kind and the job name.
            Assert.Equal("Mercurial-Old", old.Repositories.Single().Name);
            // A job with no builders gets no stage.
            Assert.Empty(old.Stages);
            // Every repository belongs to one of the imported configurations.
            Assert.All(Repositories(), r => Assert.Contains(r.Configuration.Id, configs.Select(c => c.Id)));
            var report = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaRel", "Continua", "Import", "JenkinsImportReport.html");
            Assert.Contains("<h2>Ver - Variable Created</h2>", File.ReadAllText(report));
        }

        [Fact]
        public void UnreadableJobOrFailedRepository_LeavesTheOtherJobsImported()
        {
            // Subversion source with an empty location, so adding its repository fails while its
            // trigger and batch step remain.
            var noRemote = "<project><description/><disabled>false</disabled><scm class='hudson.scm.SubversionSCM'><locations><l/></locations></scm>"
                + "<triggers><hudson.triggers.SCMTrigger><spec>* * * * *</spec></hudson.triggers.SCMTrigger></triggers>"
                + "<builders><hudson.tasks.BatchFile><command>make</command></hudson.tasks.BatchFile></builders></project>";
            // Git source with no remotes, which is expected to add nothing and report no error.
            var noRemotes = "<project><description/><disabled>false</disabled><scm class='hudson.plugins.git.GitSCM'/></project>";
            // A is cut-off XML, and C gets an unknown source class by renaming its kind.
            var output = ImportJobs(("A", "<project><description>broken"), ("B", noRemote), ("C", Old.Replace("Mercurial", "x")), ("D", noRemotes));

            // The unreadable job is reported with its relative path and the parser's message, then
            // skipped.
            Assert.Contains("jobs/A/config.xml: 'Unexpected end of file", output);
            Assert.Contains("The following error occurred adding a subversion repository to the configuration 'B'", output);
            Assert.DoesNotContain("The following error occurred adding repositories", output);
            // A is the only job missing; C keeps its configuration even though its source kind is
            // unknown.
            Assert.Equal(new[] { "B", "C", "D" }, Configurations().Select(c => c.Name));
            // The job whose repository failed still gets its build actions.
            Assert.Contains("<Command>make</Command>", Configurations()[0].Stages.Single().Actions);
        }

        /// <summary>
        /// Each case gives one parameter type. The expected element type, prompt, value and option
        /// labels are compared through ?., so the run-parameter case, which yields no variable,
        /// expects nulls throughout. The text case has no default and expects an empty value, and
        /// the choice case expects an empty value with the choices as labels.
        /// </summary>
        [Theory]
        [InlineData("hudson.model.StringParameterDefinition", "<defaultValue>x</defaultValue>", ElementType.Text, PlugInPropertyType.Text, "x", null)]
        [InlineData("hudson.model.TextParameterDefinition", "", ElementType.Text, PlugInPropertyType.Text, "", null)]
        [InlineData("hudson.model.BooleanParameterDefinition", "<defaultValue>true</defaultValue>", ElementType.Boolean, PlugInPropertyType.Boolean, "true", null)]
        [InlineData("hudson.model.ChoiceParameterDefinition", "<choices><a><string>Debug</string><string>Release</string></a></choices>", ElementType.Text, PlugInPropertyType.NameValue, "", "Debug Release")]
        [InlineData("hudson.model.PasswordParameterDefinition", "<defaultValue>old</defaultValue>", ElementType.Text, PlugInPropertyType.Password, "Temp123", null)]
        [InlineData("hudson.model.RunParameterDefinition", "", null, null, null, null)]
        public void Parameters_BecomeVariablesByType(string type, string elements, ElementType? elementType, PlugInPropertyType? prompt, string value, string options)
        {
            ImportJobs(("P", "<project><description/><disabled>false</disabled><properties><hudson.model.ParametersDefinitionProperty><parameterDefinitions><" + type
                + "><name>V</name><description>d</description>" + elements + "</" + type + "></parameterDefinitions></hudson.model.ParametersDefinitionProperty></properties></project>"));

            var variable = Configurations().Single().Variables.SingleOrDefault();
            Assert.Equal(elementType, variable?.ElementType);
            Assert.Equal(prompt, variable?.PromptType);
            Assert.Equal(value, variable?.Value);
            // Labels are joined with spaces to compare against the expected string, or null when
            // there are none.
            Assert.Equal(options, variable?.OptionListLabels == null ? null : string.Join(" ", variable.OptionListLabels));
        }

        /// <summary>
        /// Each expected string lists the repositories as name=properties. A second Subversion
        /// location gets the suffix _1, and an empty Git remote name falls back to kind-job. Git
        /// and Mercurial default to monitoring all branches, and Perforce without p4Port yields no
        /// repository.
        /// </summary>
        [Theory]
        [InlineData("hudson.scm.SubversionSCM", "<locations><l><remote>svn://a</remote></l><l><remote>svn://b</remote></l></locations>", "Subversion-P=RepositoryURL=svn://a Subversion-P_1=RepositoryURL=svn://b")]
        [InlineData("hudson.plugins.git.GitSCM", "<userRemoteConfigs><r><name/><url>git://a</url></r></userRemoteConfigs>", "Git-P=RepositoryURL=git://a,BranchMonitorType=AllBranches,DefaultBranch=default")]
        [InlineData("hudson.plugins.mercurial.MercurialSCM", "<source>hg://a</source>", "Mercurial-P=SourcePath=hg://a,BranchMonitorType=AllBranches,DefaultBranch=default")]
        [InlineData("hudson.plugins.perforce.PerforceSCM", "<p4Port>p4:1666</p4Port><p4User>u</p4User><projectPath>//depot/...</projectPath>", "Perforce-P=UserName=u,Server=p4:1666,ViewMaps=//depot/...")]
        [InlineData("hudson.plugins.perforce.PerforceSCM", "<p4User>u</p4User>", "")]
        public void ScmKinds_BecomeRepositoriesOfTheConfiguration(string kind, string elements, string expected)
        {
            ImportJobs(("P", "<project><description/><disabled>false</disabled><scm class='" + kind + "'>" + elements + "</scm></project>"));

            var repositories = Repositories().Select(r => r.Name + "=" + string.Join(",", r.PlugIn.Properties.Select(p => p.Name + "=" + p.Value)));
            Assert.Equal(expected, string.Join(" ", repositories));
            // The configuration links exactly the created repositories, in the same order.
            Assert.Equal(Repositories().Select(r => r.Id), Configurations().Single().Repositories.Select(r => r.Id));
        }

        /// <summary>
        /// MSBuild command-line switches: long and short forms merge, and comma and semicolon lists
        /// are split. A repeated A=1 is kept once, and diag becomes Diagnostic. A tools version
        /// either picks a named namespace or falls back to Custom with the raw value.
        /// </summary>
        [Theory]
        [InlineData("/t:Clean,Build /target:Pack", "<Targets>Clean;Build;Pack</Targets>")]
        [InlineData("/p:A=1;B=2 /property:C=3,A=1", "<Item>A=1</Item><Item>B=2</Item><Item>C=3</Item>")]
        [InlineData("/verbosity:diag /m:2", "<MaxCPUCount>2</MaxCPUCount>.*<Verbosity>Diagnostic</Verbosity>")]
        [InlineData("/tv:3.5", "<PropertyNamespace>DotNet 3.5</PropertyNamespace>")]
        [InlineData("/toolsversion:12.0", "<CustomProperty>12.0</CustomProperty>.*<PropertyNamespace>Custom</PropertyNamespace>")]
        public void MSBuildCommandLine_SetsTheActionsProperties(string arguments, string expected)
        {
            ImportJobs(("P", "<project><description/><disabled>false</disabled><builders><hudson.plugins.msbuild.MsBuildBuilder><msBuildFile>P.sln</msBuildFile><cmdLineArgs>"
                + arguments + "</cmdLineArgs></hudson.plugins.msbuild.MsBuildBuilder></builders></project>"));

            var actions = Configurations().Single().Stages.Single().Actions;
            // Whitespace between tags is removed first so that expected fragments can be written
            // adjacent, and (?s) lets .* span lines.
            Assert.Matches("(?s)" + expected, System.Text.RegularExpressions.Regex.Replace(actions, @">\s+<", "><"));
        }
    }
}
