/*
 * Exercises the project wizard's pages for starting, managing, versioning, variables, security and
 * cleanup of projects through HTTP, as an administrator and as two users with less access. The
 * Users fragment is shared by the class fixture and by a second host that has no projects, so both
 * know the same accounts. Tests check HTML fragments, status codes and JSON replies. Several of
 * them change the shared fixture: they create a project, rename Beta's slug, clear Gamma's
 * overrides and change Delta's cleanup policy.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static Continua.Tests.WebHost;

namespace Continua.Tests
{
    /// <summary>
    /// The project wizard's project, configuration, variable, security and cleanup pages,
    /// over HTTP against the running host and the stand-in server.
    /// </summary>
    public class WebProjectWizardTests : IClassFixture<WebProjectWizardTests.Host>
    {
        /// <summary>
        /// A JSON fragment without braces, so it can open the fixture's state or, wrapped in
        /// braces, form the whole state of the empty host. Only admin is an administrator; the
        /// fixture gives the third user the Editors role on Alpha and the second user no role at
        /// all.
        /// </summary>
        private const string Users = @"
            ""Users"": [ { ""Id"": ""a0000000-0000-0000-0000-000000000001"", ""UserName"": ""admin"", ""Password"": ""pw"" },
                       { ""Id"": ""a0000000-0000-0000-0000-000000000002"", ""UserName"": ""bob"", ""Password"": ""pw"" },
                       { ""Id"": ""a0000000-0000-0000-0000-000000000003"", ""UserName"": ""carol"", ""Password"": ""pw"" } ],
            ""Administrators"": [ ""admin"" ]";

        /// <summary>
        /// Alpha has two project variables and two configurations, and only Release sets a
        /// VersionFormat; Gamma's Nightly sets one too. Delta owns configuration Main and all three
        /// builds and has no cleanup policy of its own, so its page shows the single policy in
        /// CleanupPolicies, which keeps 10 builds.
        /// </summary>
        public class Host : WebHost
        {
            public Host() : base(@"{" + Users + @",
                ""Roles"": [ { ""Id"": ""b0000000-0000-0000-0000-000000000001"", ""Name"": ""Editors"", ""Permissions"": [ ""Projects.Edit"" ] } ],
                ""Acls"": { ""11111111-1111-1111-1111-111111111111"": [ { ""SecurityEntity"": { ""Id"": ""a0000000-0000-0000-0000-000000000003"", ""Name"": ""carol"" },
                                                                         ""Roles"": [ { ""Id"": ""b0000000-0000-0000-0000-000000000001"", ""Name"": ""Editors"" } ] } ] },
                ""Projects"": [
                    { ""Id"": ""11111111-1111-1111-1111-111111111111"", ""Name"": ""Alpha"", ""Slug"": ""alpha"", ""Variables"": [ { ""Name"": ""Build10"", ""Value"": ""ten"" }, { ""Name"": ""Build9"", ""Value"": ""nine"" } ] },
                    { ""Id"": ""22222222-2222-2222-2222-222222222222"", ""Name"": ""Beta"", ""Slug"": ""beta"" },
                    { ""Id"": ""33333333-3333-3333-3333-333333333333"", ""Name"": ""Gamma"", ""Slug"": ""gamma"" },
                    { ""Id"": ""44444444-4444-4444-4444-444444444444"", ""Name"": ""Delta"", ""Slug"": ""delta"" } ],
                ""Configurations"": [
                    { ""Name"": ""Release"", ""VersionFormat"": ""1.$Counter$"", ""Project"": { ""Id"": ""11111111-1111-1111-1111-111111111111"", ""Name"": ""Alpha"", ""Slug"": ""alpha"" } },
                    { ""Name"": ""Tests"", ""Project"": { ""Id"": ""11111111-1111-1111-1111-111111111111"", ""Name"": ""Alpha"", ""Slug"": ""alpha"" } },
                    { ""Name"": ""Nightly"", ""VersionFormat"": ""2.$Counter$"", ""Project"": { ""Id"": ""33333333-3333-3333-3333-333333333333"", ""Name"": ""Gamma"", ""Slug"": ""gamma"" } },
                    { ""Id"": ""d0000000-0000-0000-0000-000000000001"", ""Name"": ""Main"", ""Project"": { ""Id"": ""44444444-4444-4444-4444-444444444444"", ""Name"": ""Delta"", ""Slug"": ""delta"" } } ],
                ""Builds"": [ { ""Id"": 1, ""Configuration"": { ""Id"": ""d0000000-0000-0000-0000-000000000001"" } }, { ""Id"": 2, ""Configuration"": { ""Id"": ""d0000000-0000-0000-0000-000000000001"" } },
                              { ""Id"": 3, ""Configuration"": { ""Id"": ""d0000000-0000-0000-0000-000000000001"" } } ],
                ""ApplicationVariables"": [ { ""Name"": ""Version"", ""Value"": ""1.0"" } ],
                ""EnvironmentVariables"": [ { ""Name"": ""AGENT_OS"", ""Value"": ""Linux"" } ],
                ""CleanupPolicies"": [ { ""KeepBuilds"": 10 } ] }")
            {
            }
        }

        private readonly Host _host;

        public WebProjectWizardTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void FirstInstall_ShowsItsPageWithoutProjectsAndGoesToStartWithProjects()
        {
            // While projects exist, the root path redirects to the wizard's start page.
            var reply = _host.SignIn("admin", "pw").GetAsync("").Result;
            Assert.Equal(HttpStatusCode.Found, reply.StatusCode);
            Assert.Equal("/ProjectWizard/Start", reply.Headers.Location.OriginalString);
            // A second host holding only the users starts on its own port and run directory, and
            // the using block stops it; its root page renders a notice instead of redirecting.
            using (var empty = new WebHost("{" + Users + "}"))
            {
                Assert.Contains("There is no project yet.", Text(empty.SignIn("admin", "pw").GetAsync("").Result));
            }
        }

        [Fact]
        public void Start_ShowsANewProjectOrAnExistingOneWithItsOverridingConfigurations()
        {
            var client = _host.SignIn("admin", "pw");
            // A new project's form is prefilled with the slug New_Project.
            Assert.Contains("<input name=\"Slug\" value=\"New_Project\" />", Text(client.GetAsync("ProjectWizard/Start").Result));
            // The ci/alpha prefix selects the project by slug. The existing project's Id goes into
            // a hidden field, and only Release is listed as overriding versioning, since Tests has
            // no VersionFormat.
            var existing = Text(client.GetAsync("ci/alpha/ProjectWizard/Start").Result);
            Assert.Contains("<input type=\"hidden\" name=\"Id\" value=\"11111111-1111-1111-1111-111111111111\" />", existing);
            Assert.Contains("override the project's versioning: Release</p>", existing);
        }

        [Fact]
        public void StartPost_CreatesAProjectAndUpdatesOne()
        {
            var client = _host.SignIn("admin", "pw");
            // Without an Id the post creates a project, and the reply points to the next wizard
            // step and to the manage page under the new slug.
            var created = Post(client, "ProjectWizard/Start", ("Name", "Epsilon"), ("Slug", "epsilon"));
            Assert.Equal("/ci/epsilon/ProjectWizard/repositories", (string)created["RedirectUrl"]);
            Assert.Equal("/ci/epsilon/ProjectWizard/manage", (string)created["CreateTriggerUrl"]);
            Assert.Contains("value=\"Epsilon\"", Text(client.GetAsync("ci/epsilon/ProjectWizard/Start").Result));

            // With an Id the post updates that project, and a changed slug moves its URLs: from
            // here on Beta is reached through ci/beta2.
            var updated = Post(client, "ci/beta/ProjectWizard/Start", ("Id", "22222222-2222-2222-2222-222222222222"), ("Name", "Beta Two"), ("Slug", "beta2"));
            Assert.Equal("/ci/beta2/ProjectWizard/repositories", (string)updated["RedirectUrl"]);
            Assert.Contains("value=\"Beta Two\"", Text(client.GetAsync("ci/beta2/ProjectWizard/Start").Result));
        }

        [Fact]
        public void ClearOverriddenConfigurations_ReturnsTheNamesClearedAndAnUnknownSlugGivesItsError()
        {
            var client = _host.SignIn("admin", "pw");
            // Gamma's only overriding configuration is Nightly, so the first call returns its
            // name; the override is then gone and a second call returns an empty array.
            Assert.Equal(new[] { "Nightly" }, Post(client, "ci/gamma/ProjectWizard/ClearOverriddenConfigurations").Select(n => (string)n));
            Assert.Empty(Post(client, "ci/gamma/ProjectWizard/ClearOverriddenConfigurations"));
            // An unknown slug gets a JSON message instead of a list.
            Assert.Equal("Error: Cannot clear versioning overrides as project is missing.", (string)Post(client, "ci/nope/ProjectWizard/ClearOverriddenConfigurations")["Message"]);
        }

        [Fact]
        public void ManageAndVariables_ListTheConfigurationsAndTheVariables()
        {
            // This user holds Projects.Edit on Alpha through the Editors role, which is enough for
            // both pages.
            var client = _host.SignIn("carol", "pw");
            Assert.Contains("<li>Release</li><li>Tests</li>", Text(client.GetAsync("ci/alpha/ProjectWizard/Manage").Result));
            var variables = Text(client.GetAsync("ci/alpha/ProjectWizard/Variables").Result);
            // (?s) lets the dot cross lines, so the pattern fixes the order of the three sections
            // and of their rows. Build9 must come before Build10, the reverse of both the
            // fixture's order and plain ordinal string order.
            Assert.Matches("(?s)<h2>Project</h2>.*<td>Build9</td>.*<td>Build10</td>.*<h2>Application</h2>.*<td>Version</td>.*<h2>Environment</h2>.*<td>AGENT_OS</td>", variables);
            // Only the delete URL's prefix is checked; the variable's identifier follows it.
            Assert.Contains("data-delete=\"/Administration/ci/alpha/projects/deletevariable/", variables);
        }

        [Fact]
        public void Security_ShowsTheProjectsAccessAndAnUnknownSlugDoesNotCrash()
        {
            var client = _host.SignIn("admin", "pw");
            // The administrator sees the ACL as entity and role rows, every user as a selectable
            // entity, the roles, the permission names, and permission data embedded as JSON with
            // display names.
            var page = Text(client.GetAsync("ci/alpha/ProjectWizard/Security").Result);
            Assert.Contains("<tr><td>carol</td><td>Editors</td></tr>", page);
            Assert.Contains("<ul class=\"entities\"><li>admin</li><li>bob</li><li>carol</li></ul>", page);
            Assert.Contains("<ul class=\"roles\"><li>Editors</li></ul>", page);
            Assert.Contains("<li>Projects.Administrator</li>", page);
            Assert.Contains("<li>Configurations.Delete</li>", page);
            Assert.Contains("\"DisplayName\":\"Edit projects\"", page);

            // For an unknown slug even the administrator gets a status 200 page naming the
            // Projects.Administrator permission, rather than an error status.
            var unknown = client.GetAsync("ci/nope/ProjectWizard/Security").Result;
            Assert.Equal(HttpStatusCode.OK, unknown.StatusCode);
            Assert.Contains("<li>You do not have the &#39;Projects.Administrator&#39; permission.</li>", Text(unknown));
        }

        [Fact]
        public void Cleanup_ShowsTheEffectivePolicyAndSavesRemovesOrRunsOne()
        {
            var client = _host.SignIn("admin", "pw");
            // Delta has no policy of its own, so the page shows the server-wide one, with
            // KeepBuilds 10.
            Assert.Contains("name=\"policy.KeepBuilds\" value=\"10\"", Text(client.GetAsync("ci/delta/ProjectWizard/Cleanup").Result));

            // Override true together with saveChanges true stores a project policy that keeps 2
            // builds; the reply carries the project's title and details page.
            var saved = Post(client, "ci/delta/ProjectWizard/Cleanup", ("policy.ProjectId", "44444444-4444-4444-4444-444444444444"), ("policy.Override", "true"), ("policy.KeepBuilds", "2"), ("saveChanges", "true"));
            Assert.Equal("Delta", (string)saved["InternetEncodedTitle"]);
            Assert.Equal("/ci/delta/ProjectWizard/manage", (string)saved["DetailsUrl"]);
            var page = Text(client.GetAsync("ci/delta/ProjectWizard/Cleanup").Result);
            Assert.Contains("name=\"policy.KeepBuilds\" value=\"2\"", page);
            // The new policy has not run yet.
            Assert.Contains("Last run: Never", page);

            // With saveChanges false the post runs the policy instead of saving, after which the
            // page shows a last run.
            Post(client, "ci/delta/ProjectWizard/Cleanup", ("policy.ProjectId", "44444444-4444-4444-4444-444444444444"), ("saveChanges", "false"));
            Assert.DoesNotContain("Last run: Never", Text(client.GetAsync("ci/delta/ProjectWizard/Cleanup").Result));

            // Saving without an Override field removes the project's policy, and the page falls
            // back to 10.
            Post(client, "ci/delta/ProjectWizard/Cleanup", ("policy.ProjectId", "44444444-4444-4444-4444-444444444444"), ("saveChanges", "true"));
            Assert.Contains("name=\"policy.KeepBuilds\" value=\"10\"", Text(client.GetAsync("ci/delta/ProjectWizard/Cleanup").Result));

            // A JSON body is bound as well, and a null policy is answered with a JSON message.
            var missing = client.PostAsync("ci/delta/ProjectWizard/Cleanup", new StringContent("{\"policy\":null,\"saveChanges\":true}", System.Text.Encoding.UTF8, "application/json")).Result;
            Assert.Equal("Policy is missing from the request!", (string)JToken.Parse(Text(missing))["Message"]);
        }

        /// <summary>
        /// A null refusal means the page must render without an error list. The Editors role grants
        /// Projects.Edit on Alpha only, so its holder may open Alpha's Start and Cleanup but
        /// neither Security, which needs Projects.Administrator, nor Beta's Start. The user with no
        /// role needs Projects.Create to start a new project and Projects.Edit for Alpha's pages.
        /// </summary>
        [Theory]
        [InlineData("carol", "ci/alpha/ProjectWizard/Start", null)]
        [InlineData("carol", "ci/alpha/ProjectWizard/Cleanup", null)]
        [InlineData("carol", "ci/alpha/ProjectWizard/Security", "Projects.Administrator")]
        [InlineData("carol", "ci/beta/ProjectWizard/Start", "Projects.Edit")]
        [InlineData("bob", "ProjectWizard/Start", "Projects.Create")]
        [InlineData("bob", "ci/alpha/ProjectWizard/Variables", "Projects.Edit")]
        [InlineData("bob", "ci/alpha/ProjectWizard/Cleanup", "Projects.Edit")]
        public void Pages_RefuseAUserWithoutThePermissionTheyRequire(string user, string page, string refused)
        {
            var text = Text(_host.SignIn(user, "pw").GetAsync(page).Result);
            if (refused == null)
                Assert.DoesNotContain("class=\"errors\"", text);
            else
                Assert.Contains($"<li>You do not have the &#39;{refused}&#39; permission.</li>", text);
        }

        [Fact]
        public void Manage_WithoutProjectsEditIsForbidden()
        {
            // Manage refuses with a 403 status, unlike the wizard pages above, which answer 200
            // with an error list.
            Assert.Equal(HttpStatusCode.Forbidden, _host.SignIn("bob", "pw").GetAsync("ci/alpha/ProjectWizard/Manage").Result.StatusCode);
        }
    }
}
