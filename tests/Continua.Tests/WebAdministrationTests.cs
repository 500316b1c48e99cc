/*
 * Drives the web UI's sign-in, Administration variables, diagnostics report, server-wide triggers
 * grid and build stop through real HTTP requests, checking status codes, redirects, rendered HTML
 * fragments and JSON replies. One Host, built from the JSON state below, is shared by every test
 * in the class, so each test signs in with a fresh client of its own. Tests that switch a trigger
 * off switch it back on before they end, because the other tests read the same triggers. Replies
 * are read synchronously through the WebHost helpers Text and Post, which the static using brings
 * into scope.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static Continua.Tests.WebHost;

namespace Continua.Tests
{
    /// <summary>
    /// The web UI's sign-in, Administration pages, server-wide triggers and build stop, over
    /// HTTP against the running host and the stand-in server.
    /// </summary>
    public class WebAdministrationTests : IClassFixture<WebAdministrationTests.Host>
    {
        /// <summary>
        /// xUnit creates this fixture once for the class and disposes it after the last test. Its
        /// state makes admin an administrator and gives the other user only the Editors role
        /// (Projects.Edit) on Beta, so that user passes no administration check. Configuration
        /// Release holds a deleted trigger, Old, which never appears in the grids below, leaving
        /// three live triggers: Nightly and Weekly enabled, OnCommit disabled.
        /// </summary>
        public class Host : WebHost
        {
            public Host() : base(@"{
                ""Users"": [ { ""UserName"": ""admin"", ""Password"": ""pw"" }, { ""Id"": ""a0000000-0000-0000-0000-000000000002"", ""UserName"": ""bob"", ""Password"": ""pw"" } ],
                ""Administrators"": [ ""admin"" ],
                ""Roles"": [ { ""Id"": ""b0000000-0000-0000-0000-000000000001"", ""Name"": ""Editors"", ""Permissions"": [ ""Projects.Edit"" ] } ],
                ""Acls"": { ""33333333-3333-3333-3333-333333333333"": [ { ""SecurityEntity"": { ""Id"": ""a0000000-0000-0000-0000-000000000002"" }, ""Roles"": [ { ""Id"": ""b0000000-0000-0000-0000-000000000001"" } ] } ] },
                ""Projects"": [ { ""Id"": ""11111111-1111-1111-1111-111111111111"", ""Name"": ""Alpha"", ""Slug"": ""alpha"" }, { ""Id"": ""33333333-3333-3333-3333-333333333333"", ""Name"": ""Beta"", ""Slug"": ""beta"" } ],
                ""ApplicationVariables"": [ { ""Id"": ""22222222-2222-2222-2222-222222222222"", ""Name"": ""Version"", ""Value"": ""1.0"" } ],
                ""EnvironmentVariables"": [ { ""Name"": ""AGENT_OS"", ""Value"": ""Linux"", ""IsReadOnly"": true } ],
                ""Configurations"": [
                    { ""Name"": ""Release"", ""Project"": { ""Id"": ""11111111-1111-1111-1111-111111111111"", ""Name"": ""Alpha"", ""Slug"": ""alpha"" },
                      ""Triggers"": [ { ""Name"": ""Nightly"", ""Enabled"": true, ""PlugIn"": { ""Name"": ""Schedule"" } }, { ""Name"": ""Old"", ""Deleted"": true } ] },
                    { ""Name"": ""Tests"", ""Project"": { ""Id"": ""33333333-3333-3333-3333-333333333333"", ""Name"": ""Beta"", ""Slug"": ""beta"" },
                      ""Triggers"": [ { ""Name"": ""OnCommit"", ""Enabled"": false, ""PlugIn"": { ""Name"": ""Repository"" } }, { ""Name"": ""Weekly"", ""Enabled"": true } ] } ],
                ""Builds"": [ { ""Id"": 5, ""BuildNumber"": 3, ""Version"": ""1.0.3"", ""State"": ""Queued"" } ] }")
            {
            }
        }

        private readonly Host _host;

        public WebAdministrationTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void SignIn_WrongPasswordShowsItsErrorAndProtectedPagesGoToTheLogOnPage()
        {
            // The client follows no redirects, so the 302 to the log-on page is seen directly
            // instead of being replaced by the page it points to.
            var client = _host.Client();
            var refused = client.GetAsync("Administration/DiagnosticsReport").Result;
            Assert.Equal(HttpStatusCode.Found, refused.StatusCode);
            // Only the start of the Location is checked, so any query string after the path is
            // left unchecked.
            Assert.StartsWith("/Account/LogOn", refused.Headers.Location.OriginalString);

            // A wrong password is answered with the log-on page carrying the error rather than
            // with a redirect, which is also why SignIn would throw for these credentials.
            var wrong = client.PostAsync("Account/LogOn", WebHost.Form(("userName", "admin"), ("password", "nope"))).Result;
            Assert.Contains("The user name or password is incorrect.", Text(wrong));

            // SignIn builds its own client; the earlier client stays signed out.
            var signedIn = _host.SignIn("admin", "pw");
            Assert.Equal(HttpStatusCode.OK, signedIn.GetAsync("Administration/Variables").Result.StatusCode);
        }

        [Fact]
        public void DiagnosticsReport_DownloadsAZipOfTheIndentedReportOfEveryService()
        {
            var reply = _host.SignIn("admin", "pw").GetAsync("Administration/DiagnosticsReport").Result;
            Assert.Equal("application/zip", reply.Content.Headers.ContentType.MediaType);
            // The whole body is buffered into memory before it is opened as an archive, which must
            // hold exactly one entry.
            using (var zip = new ZipArchive(new MemoryStream(reply.Content.ReadAsByteArrayAsync().Result)))
            {
                var entry = Assert.Single(zip.Entries);
                // The file name carries the report's time as year-month-day, an underscore, then
                // hour-minute-second, all in two or four digits.
                Assert.Matches(@"^ContinuaCI-diagnostics-report-\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.txt$", entry.Name);
                var text = new StreamReader(entry.Open()).ReadToEnd();
                // A newline followed by two spaces and a brace only occurs when the JSON array is
                // written indented, each element starting on its own line.
                Assert.Contains("\n  {", text);
                var report = JArray.Parse(text);
                // Each element names a service contract and carries its result; the core service's
                // state must count the fixture's two configurations, Release and Tests.
                Assert.Contains(report, r => (string)r["Name"] == "Continua.Common.Services.Contracts.ICoreService" && (int)r["result"]["State"]["Configurations"] == 2);
                Assert.Contains(report, r => (string)r["Name"] == "Continua.Modules.Builds.Common.Services.Contracts.IBuildService");
            }
        }

        [Fact]
        public void Variables_ListsAndChangesTheServerVariables()
        {
            var client = _host.SignIn("admin", "pw");
            var page = Text(client.GetAsync("Administration/Variables").Result);
            // Application variables and read-only environment variables are both rendered as name
            // and value cells on the one page.
            Assert.Contains("<td>Version</td><td>1.0</td>", page);
            Assert.Contains("<td>AGENT_OS</td><td>Linux</td>", page);

            // Fetching one variable by id answers JSON that includes the URL the page uses to
            // delete it.
            var one = Post(client, "Administration/Variables/Variable/22222222-2222-2222-2222-222222222222");
            Assert.Equal("Version", (string)one["Name"]);
            Assert.Equal("/Administration/Variables/Delete/22222222-2222-2222-2222-222222222222", (string)one["DeleteUrl"]);

            // The server assigns the new variable's Id, which is read from the reply and then used
            // for the update and the delete.
            var added = Post(client, "Administration/Variables/New", ("Name", "Channel"), ("Value", "beta"));
            var id = (string)added["Id"];
            var updated = Post(client, "Administration/Variables/Update", ("Id", id), ("Name", "Channel"), ("Value", "stable"));
            Assert.Equal("stable", (string)updated["Value"]);
            Assert.Contains("<td>Channel</td><td>stable</td>", Text(client.GetAsync("Administration/Variables").Result));
            // Delete answers a bare true; fetching the deleted id afterwards yields an error
            // message instead of a variable.
            Assert.True((bool)Post(client, "Administration/Variables/Delete/" + id));
            Assert.Equal("The variable does not exist.", (string)Post(client, "Administration/Variables/Variable/" + id)["Message"]);
        }

        /// <summary>
        /// Posting ElementType as the digits 2 binds to value 2, while the name Text binds to value
        /// 1, so the binder accepts either a number or a member name. Each case gets its own
        /// variable name, Typed2 or TypedText, so the two cases never collide.
        /// </summary>
        [Theory]
        [InlineData("2", 2)]
        [InlineData("Text", 1)]
        public void VariablesNew_BindsTheTypeFromANumberOrElseByName(string posted, int type)
        {
            var client = _host.SignIn("admin", "pw");
            var added = Post(client, "Administration/Variables/New", ("Name", "Typed" + posted), ("ElementType", posted));
            Assert.Equal(type, (int)added["ElementType"]);
        }

        [Fact]
        public void Variables_WithoutTheAdministratorPermissionIsRefused()
        {
            // This page refuses with a 403 status, unlike the triggers page below, which answers
            // its refusal inside the rendered page.
            Assert.Equal(HttpStatusCode.Forbidden, _host.SignIn("bob", "pw").GetAsync("Administration/Variables").Result.StatusCode);
        }

        /// <summary>
        /// Sorted by name the three live triggers are Nightly, OnCommit, Weekly: page 1 of size 2
        /// gives the first two and page 2 the third, Name desc reverses the list, enabled keeps
        /// Nightly and Weekly, and disabled keeps OnCommit. total counts every row that passes the
        /// filter, not just the page shown, which is why the first three cases all expect 3.
        /// </summary>
        [Theory]
        [InlineData("1", "2", "Name", "", "Nightly,OnCommit", 3)]
        [InlineData("2", "2", "Name", "", "Weekly", 3)]
        [InlineData("1", "20", "Name desc", "", "Weekly,OnCommit,Nightly", 3)]
        [InlineData("1", "20", "Name", "enabled", "Nightly,Weekly", 2)]
        [InlineData("1", "20", "Name", "disabled", "OnCommit", 1)]
        public void TriggersGrid_PagesSortsAndFiltersByEnabledState(string page, string pageSize, string sort, string enabled, string names, int total)
        {
            // The enabled filter travels as a JSON object inside the userData form field; an empty
            // EnabledFilter filters nothing.
            var grid = Post(_host.SignIn("admin", "pw"), "_Triggers", ("page", page), ("pageSize", pageSize), ("sort", sort), ("userData", "{\"EnabledFilter\":\"" + enabled + "\"}"));
            Assert.Equal(names, string.Join(",", grid["rows"].Select(r => (string)r["Name"])));
            Assert.Equal(total, (int)grid["total"]);
        }

        [Fact]
        public void Triggers_PageFiltersByNameAndSetEnabledSwitchesATrigger()
        {
            var client = _host.SignIn("admin", "pw");
            // The GET takes its name filter from the query string; Night matches only Nightly,
            // whose row shows trigger, plug-in, project and configuration names.
            var page = Text(client.GetAsync("_Triggers?filter=Night").Result);
            Assert.Contains("<td>Nightly</td><td>Schedule</td><td>Alpha</td><td>Release</td>", page);
            Assert.DoesNotContain("Weekly", page);

            // The posted grid filters by name too; Single fails the test unless exactly one row
            // matches Weekly.
            var weekly = Post(client, "_Triggers", ("filter", "Weekly"))["rows"].Single();
            Assert.True((bool)Post(client, "_Triggers/SetEnabled", ("id", (string)weekly["Id"]), ("enabled", "false"))["Success"]);
            Assert.False((bool)Post(client, "_Triggers", ("filter", "Weekly"))["rows"].Single()["Enabled"]);
            // Weekly is switched back on because the grid tests on this shared fixture expect it
            // enabled.
            Post(client, "_Triggers/SetEnabled", ("id", (string)weekly["Id"]), ("enabled", "true"));
        }

        [Fact]
        public void TriggersPageAndSetEnabled_WithoutManageCIServerAreRefused()
        {
            var bob = _host.SignIn("bob", "pw");
            // The refusal comes back as a rendered page naming the permission in an error list,
            // with the apostrophes HTML-encoded as &#39;.
            var page = Text(bob.GetAsync("_Triggers").Result);
            Assert.Contains("<li>You do not have the &#39;Administration.ManageCIServer&#39; permission.</li>", page);

            // Bob may edit Beta, whose Weekly trigger stays enabled all the same.
            var weekly = (string)Post(_host.SignIn("admin", "pw"), "_Triggers", ("filter", "Weekly"))["rows"].Single()["Id"];
            // SetEnabled answers the same refusal as JSON, with plain apostrophes.
            Assert.Equal("You do not have the 'Administration.ManageCIServer' permission.", (string)Post(bob, "_Triggers/SetEnabled", ("id", weekly), ("enabled", "false"))["Message"]);
            // An administrator's client confirms that the refused call left Weekly enabled.
            Assert.True((bool)Post(_host.SignIn("admin", "pw"), "_Triggers", ("filter", "Weekly"))["rows"].Single()["Enabled"]);
        }

        [Fact]
        public void StopBuildAjax_StopsAQueuedBuildAndAnUnknownIdGivesTheAjaxError()
        {
            var client = _host.SignIn("admin", "pw");
            // Build 5 is the fixture's queued build; the reply echoes its id and version and gives
            // the new state twice, once as the execution state and once in lower case.
            var stopped = Post(client, "ProjectWizard/StopBuildAjax/5");
            Assert.Equal(5, (int)stopped["buildId"]);
            Assert.Equal("1.0.3", (string)stopped["version"]);
            Assert.Equal("Stopped", (string)stopped["execution"]);
            Assert.Equal("stopped", (string)stopped["simple"]);
            // Build 77 is not in the fixture, and the failure is answered as JSON with a message,
            // here through the BuildsModule route.
            Assert.Equal("Build 77 does not exist.", (string)Post(client, "BuildsModule/StopBuildAjax/77")["Message"]);
        }
    }
}
