/*
 * Exercises the project wizard's repository, trigger, cloning and query suggestion actions through
 * HTTP, mostly as the administrator and once as an editor of Alpha. The fixture spreads four
 * repositories over three scopes: Shared has no project and is global, App and Docs belong to
 * Alpha, and Tools also names Release, which puts it at configuration scope. Tests post fields
 * under the wizard's indexed binding names, such as PlugIn.Properties[0].Value, and read JSON
 * replies. Several tests add or change repositories, configurations and projects in the shared
 * fixture.
 */
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static Continua.Tests.WebHost;

namespace Continua.Tests
{
    /// <summary>
    /// The project wizard's repository, trigger, cloning and query suggestion actions, over
    /// HTTP against the running host and the stand-in server.
    /// </summary>
    public class WebRepositoryWizardTests : IClassFixture<WebRepositoryWizardTests.Host>
    {
        /// <summary>
        /// One JSON object is reused wherever Alpha is referenced, so the project, its
        /// configurations and its repositories all carry the same id and slug.
        /// </summary>
        private const string Alpha = @"{ ""Id"": ""11111111-1111-1111-1111-111111111111"", ""Name"": ""Alpha"", ""Slug"": ""alpha"" }";

        /// <summary>
        /// Release has two triggers: Nightly, enabled, from a Schedule plug-in with a timestamped
        /// description, and OnPush, which sets no Enabled and counts as disabled below. The Git
        /// plug-in declares RepositoryURL then Branch, which fixes the indices of the rendered
        /// property fields. The server property sets repository polling to 30 seconds.
        /// </summary>
        public class Host : WebHost
        {
            public Host() : base(@"{
                ""Users"": [ { ""UserName"": ""admin"", ""Password"": ""pw"" }, { ""Id"": ""a0000000-0000-0000-0000-000000000003"", ""UserName"": ""carol"", ""Password"": ""pw"" } ],
                ""Administrators"": [ ""admin"" ],
                ""Roles"": [ { ""Id"": ""b0000000-0000-0000-0000-000000000001"", ""Name"": ""Editors"", ""Permissions"": [ ""Projects.Edit"" ] } ],
                ""Acls"": { ""11111111-1111-1111-1111-111111111111"": [ { ""SecurityEntity"": { ""Id"": ""a0000000-0000-0000-0000-000000000003"" }, ""Roles"": [ { ""Id"": ""b0000000-0000-0000-0000-000000000001"" } ] } ] },
                ""Projects"": [ " + Alpha + @", { ""Id"": ""22222222-2222-2222-2222-222222222222"", ""Name"": ""Beta"", ""Slug"": ""beta"" } ],
                ""Configurations"": [
                    { ""Id"": ""c0000000-0000-0000-0000-000000000001"", ""Name"": ""Release"", ""Project"": " + Alpha + @",
                      ""Triggers"": [ { ""Name"": ""Nightly"", ""Enabled"": true, ""PlugIn"": { ""Name"": ""Schedule"" }, ""Description"": ""Runs at 2026-01-02T03:04:00Z"" }, { ""Name"": ""OnPush"" } ] },
                    { ""Id"": ""c0000000-0000-0000-0000-000000000002"", ""Name"": ""Tests"", ""Project"": " + Alpha + @" } ],
                ""RepositoryPlugIns"": [ { ""Name"": ""Git"", ""Properties"": [ ""RepositoryURL"", ""Branch"" ] } ],
                ""Repositories"": [
                    { ""Id"": ""e0000000-0000-0000-0000-000000000001"", ""Name"": ""Shared"", ""PlugIn"": { ""Name"": ""Git"", ""Properties"": [ { ""Name"": ""RepositoryURL"", ""Value"": ""https://example.org/shared.git"" } ] } },
                    { ""Id"": ""e0000000-0000-0000-0000-000000000002"", ""Name"": ""App"", ""PlugIn"": { ""Name"": ""Git"" }, ""Project"": " + Alpha + @" },
                    { ""Id"": ""e0000000-0000-0000-0000-000000000003"", ""Name"": ""Tools"", ""PlugIn"": { ""Name"": ""Git"" }, ""Project"": " + Alpha + @", ""Configuration"": { ""Id"": ""c0000000-0000-0000-0000-000000000001"", ""Name"": ""Release"" } },
                    { ""Id"": ""e0000000-0000-0000-0000-000000000004"", ""Name"": ""Docs"", ""PlugIn"": { ""Name"": ""Git"" }, ""Project"": " + Alpha + @" } ],
                ""IssueConnectors"": [ { ""Name"": ""Jira"" } ],
                ""ServerProperties"": [ { ""Name"": ""Server.Repository.PollingFrequencyInSeconds"", ""Scope"": ""Default"", ""Value"": ""30"" } ] }")
            {
            }
        }

        private readonly Host _host;

        public WebRepositoryWizardTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void Repositories_ListsTheProjectsAndGlobalRepositoriesPlugInsAndIssueTrackers()
        {
            // The editor of Alpha sees the project's repositories and the global one.
            var page = Text(_host.SignIn("carol", "pw").GetAsync("ci/alpha/ProjectWizard/Repositories").Result);
            // Each row shows name, plug-in, scope and configuration, then two True/False cells;
            // Shared has no configuration, so that cell is empty.
            Assert.Contains("<td>Shared</td><td>Git</td><td>Global</td><td></td><td>False</td><td>False</td>", page);
            Assert.Contains("<td>Tools</td><td>Git</td><td>Configuration</td><td>Release</td><td>True</td><td>True</td>", page);
            Assert.Contains("<ul class=\"plugins\"><li>Git</li></ul>", page);
            Assert.Contains("<ul class=\"issuetrackers\"><li>Jira</li></ul>", page);
            // The interval shown comes from the fixture's server property.
            Assert.Contains("polled every 30 seconds", page);
        }

        [Fact]
        public void GetRepositoryPlugIn_RendersThePropertiesAndNewAndSaveRepositoryStoreThem()
        {
            var client = _host.SignIn("admin", "pw");
            // Without an id the plug-in's properties are rendered empty, as a fragment with no
            // surrounding page.
            var empty = Text(client.PostAsync("ci/alpha/ProjectWizard/GetRepositoryPlugIn", WebHost.Form(("name", "Git"))).Result);
            Assert.Contains("<input type=\"hidden\" name=\"PlugIn.Name\" value=\"Git\" />", empty);
            // Branch is the plug-in's second property, so its fields are indexed [1]; each entry
            // holds the hidden name and an editable value.
            Assert.Contains("<tr><th>Branch</th><td><input type=\"hidden\" name=\"PlugIn.Properties[1].Name\" value=\"Branch\" /><input name=\"PlugIn.Properties[1].Value\" value=\"\" /></td></tr>", empty);
            Assert.DoesNotContain("<html", empty);

            // The Project.Id field places the new repository at project scope.
            var added = Post(client, "ci/alpha/ProjectWizard/NewRepository", ("Name", "Lib"), ("PlugIn.Name", "Git"), ("PlugIn.Properties[0].Name", "RepositoryURL"),
                ("PlugIn.Properties[0].Value", "https://example.org/lib.git"), ("Project.Id", "11111111-1111-1111-1111-111111111111"));
            Assert.Equal("Project", (string)added["Scope"]);
            // Passing the new repository's id renders its stored property values.
            Assert.Contains("value=\"https://example.org/lib.git\"", Text(client.PostAsync("ci/alpha/ProjectWizard/GetRepositoryPlugIn", WebHost.Form(("name", "Git"), ("id", (string)added["Id"]))).Result));

            // SaveRepository changes the global Shared's URL in place; Post parses its JSON reply,
            // which the test leaves unchecked.
            Post(client, "ci/alpha/ProjectWizard/SaveRepository", ("Id", "e0000000-0000-0000-0000-000000000001"), ("Name", "Shared"), ("PlugIn.Name", "Git"),
                ("PlugIn.Properties[0].Name", "RepositoryURL"), ("PlugIn.Properties[0].Value", "https://example.org/moved.git"));
            Assert.Contains("value=\"https://example.org/moved.git\"", Text(client.PostAsync("ci/alpha/ProjectWizard/GetRepositoryPlugIn", WebHost.Form(("name", "Git"), ("id", "e0000000-0000-0000-0000-000000000001"))).Result));
            // A plug-in name the server does not know is answered with a JSON message.
            Assert.Equal("There is no repository type 'Svn'.", (string)Post(client, "ci/alpha/ProjectWizard/NewRepository", ("Name", "Old"), ("PlugIn.Name", "Svn"))["Message"]);
        }

        /// <summary>
        /// All three cases move Docs and post the Tests configuration's id every time. Only the
        /// Configuration change keeps that id, while Project and Global answer a null
        /// ConfigurationId; after each move the administrator may still edit the repository.
        /// </summary>
        [Theory]
        [InlineData("Configuration", "Configuration", "c0000000-0000-0000-0000-000000000002")]
        [InlineData("Project", "Project", null)]
        [InlineData("Global", "Global", null)]
        public void UpdateRepositoryScope_MovesARepositoryBetweenScopes(string change, string scope, string configurationId)
        {
            var moved = Post(_host.SignIn("admin", "pw"), "ci/alpha/ProjectWizard/UpdateRepositoryScope", ("id", "e0000000-0000-0000-0000-000000000004"), ("scopeChangeType", change),
                ("projectId", "11111111-1111-1111-1111-111111111111"), ("configurationId", "c0000000-0000-0000-0000-000000000002"));
            Assert.Equal(scope, (string)moved["Scope"]);
            Assert.Equal(configurationId, (string)moved["ConfigurationId"]);
            Assert.True((bool)moved["CanEdit"]);
        }

        [Fact]
        public void Triggers_PageGridAndSetTriggerEnabled()
        {
            var client = _host.SignIn("admin", "pw");
            // The page shows each trigger's name, plug-in, configuration and enabled state.
            Assert.Contains("<tr><td>Nightly</td><td>Schedule</td><td>Release</td><td>True</td></tr>", Text(client.GetAsync("ci/alpha/ProjectWizard/Triggers").Result));
            // Here the filter is bound from a dotted form field, userData.EnabledFilter, and only
            // Nightly passes it.
            var enabled = Post(client, "ci/alpha/ProjectWizard/TriggersPaged", ("userData.EnabledFilter", "enabled"));
            // Grid rows come as arrays of cells: cell 0 is the trigger's id, cells 1 to 4 are
            // plug-in, name, description and enabled state, and cells from 9 on are the
            // configuration's name and id.
            var row = enabled["rows"].Single().Select(c => (string)c).ToArray();
            // The description's ISO timestamp is rendered as month/day/year hour:minute.
            Assert.Equal(new[] { "Schedule", "Nightly", "Runs at 01/02/2026 03:04", "True" }, row.Skip(1).Take(4));
            Assert.Equal(new[] { "Release", "c0000000-0000-0000-0000-000000000001" }, row.Skip(9));
            // totalRows counts both triggers however small the page is, so page 2 of size 1 still
            // reports 2.
            Assert.Equal(2, (int)Post(client, "ci/alpha/ProjectWizard/TriggersPaged", ("page", "2"), ("pageSize", "1"))["totalRows"]);

            Assert.True((bool)Post(client, "ci/alpha/ProjectWizard/SetTriggerEnabled", ("id", row[0]), ("enabled", "false"))["success"]);
            // With Nightly off, both of Release's triggers count as disabled.
            Assert.Equal(2, (int)Post(client, "ci/alpha/ProjectWizard/TriggersPaged", ("userData.EnabledFilter", "disabled"))["totalRows"]);
            // Nightly is switched back on, restoring the fixture's state for the other tests.
            Post(client, "ci/alpha/ProjectWizard/SetTriggerEnabled", ("id", row[0]), ("enabled", "true"));
        }

        [Fact]
        public void CloneConfigurationAndCloneProject_GiveTheDialogDataThenClone()
        {
            var client = _host.SignIn("admin", "pw");
            // Posting only the configuration, named by its name Release rather than a GUID,
            // returns the dialog's data: the configuration's own repositories, the project's, and
            // the projects it may be cloned into, Alpha excluded.
            var dialog = Post(client, "ci/alpha/ProjectWizard/CloneConfiguration", ("id", "Release"));
            Assert.Equal(new[] { "Tools" }, dialog["Repositories"].Select(r => (string)r["Name"]));
            Assert.Contains("App", dialog["ProjectRepositories"].Select(r => (string)r["Name"]));
            Assert.Equal(new[] { "Beta" }, dialog["OtherProjects"].Select(p => (string)p["Name"]));
            // A new name plus a target project clones the configuration into Beta; the clone
            // action for Tools asks for that configuration-scoped repository to be copied.
            var cloned = Post(client, "ci/alpha/ProjectWizard/CloneConfiguration", ("id", "Release"), ("newConfigurationName", "Release Copy"), ("projectId", "22222222-2222-2222-2222-222222222222"),
                ("repositoryCloneActions[0].RepositoryId", "e0000000-0000-0000-0000-000000000003"), ("repositoryCloneActions[0].Copy", "true"));
            // The redirect carries the new name URL-escaped, with the space as %20.
            Assert.Equal("/ci/beta/configwizard/start?id=Release%20Copy", (string)cloned["RedirectUrl"]);
            Assert.Contains("<td>Release Copy</td>", Text(client.GetAsync("ci/beta/ProjectWizard/Triggers").Result));
            // The copied repository is named after the original, followed by the new configuration
            // in parentheses.
            Assert.Contains("<td>Tools (Release Copy)</td>", Text(client.GetAsync("ci/beta/ProjectWizard/Repositories").Result));

            // Without a new name CloneProject answers with dialog data, including whether the user
            // may edit globally.
            Assert.True((bool)Post(client, "ci/alpha/ProjectWizard/CloneProject")["HasGlobalEditPerm"]);
            var project = Post(client, "ci/alpha/ProjectWizard/CloneProject", ("newProjectName", "Alpha Copy"));
            // The copy's slug comes from its name, so Alpha Copy becomes alpha-copy, and the copy
            // holds both of Alpha's configurations.
            Assert.Equal("/ci/alpha-copy/projectwizard/start?id=Alpha%20Copy", (string)project["RedirectUrl"]);
            Assert.Contains("<li>Release</li><li>Tests</li>", Text(client.GetAsync("ci/alpha-copy/ProjectWizard/Manage").Result));
            // Without a ci/ slug there is no current project, so a JSON message is returned.
            Assert.Equal("There is no current project to clone", (string)Post(client, "ProjectWizard/CloneProject")["Message"]);
        }

        [Fact]
        public void GetQuerySuggestions_ReturnsSuggestionsAndAFailureGivesNone()
        {
            var client = _host.SignIn("admin", "pw");
            // With the prefix n only Nightly is suggested; OnPush, which holds a lower-case n, is
            // not.
            Assert.Equal(new[] { "Nightly" }, Post(client, "ci/alpha/ProjectWizard/GetQuerySuggestions", ("suggestionsFor", "Triggers"), ("current", "n")).Select(s => (string)s["Text"]));
            // Without a project route no suggestions can be made, and an empty list is returned
            // rather than an error.
            Assert.Empty(Post(client, "ProjectWizard/GetQuerySuggestions", ("suggestionsFor", "Triggers"), ("current", "n")));
        }
    }
}
