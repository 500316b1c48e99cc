/*
 * Starts the web UI for the tests: a StandInServer loaded with the given JSON state, plus the host
 * script serving on a free loopback port, then waits until the log-on page answers. Clients made
 * by Client and SignIn each keep their own cookies, so one host serves several signed-in users
 * side by side. Form, Text and Post turn form fields into requests and replies into text or JSON.
 * Dispose runs the script's stop command on the same run directory before disposing the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Continua.Tests
{
    /// <summary>
    /// The web UI as its users reach it: the stand-in server, and Continua.Web/web-host.sh
    /// (fastcgi-mono-server4 behind nginx) on free loopback ports; stopped by the same script.
    /// </summary>
    public class WebHost : IDisposable
    {
        private readonly StandInServer _server;
        /// <summary>
        /// A fresh directory name per host, the GUID as 32 digits without hyphens, lets several
        /// hosts run at once; the script receives it on both start and stop.
        /// </summary>
        private readonly string _runDirectory = Path.Combine(Path.GetTempPath(), "continua-web-" + Guid.NewGuid().ToString("N"));
        private readonly string _script = Path.Combine(Paths.Root, "Continua.Web", "web-host.sh");

        public WebHost(string stateJson)
        {
            _server = new StandInServer(stateJson);
            // Binding to port 0 makes the operating system pick a free port, which is read back
            // and then released for the web host to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            Script("start", port.ToString(), _runDirectory);
            // The first request starts the application and compiles its views.
            using (var client = Client())
            {
                // Up to 100 tries, 200 ms apart, gives the host about 20 seconds to answer.
                for (var i = 0; i < 100; i++)
                {
                    // While nothing listens yet the request fails, and .Result wraps that error in
                    // an AggregateException, which here only means try again.
                    try
                    {
                        if (client.GetAsync("Account/LogOn").Result.StatusCode == HttpStatusCode.OK)
                            return;
                    }
                    catch (AggregateException)
                    {
                    }
                    Thread.Sleep(200);
                }
            }
            throw new InvalidOperationException("The web host did not answer; see " + _runDirectory);
        }

        public Uri BaseAddress { get; }

        /// <summary>
        /// A browser-like client that keeps its cookies and does not follow redirects.
        /// </summary>
        public HttpClient Client()
        {
            // A new CookieContainer per client keeps each sign-in's session apart, and with
            // redirects off tests can read a 302 and its Location.
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
            return new HttpClient(handler) { BaseAddress = BaseAddress };
        }

        /// <summary>
        /// A client signed in through the log-on page.
        /// </summary>
        public HttpClient SignIn(string userName, string password)
        {
            var client = Client();
            var reply = client.PostAsync("Account/LogOn", Form(("userName", userName), ("password", password))).Result;
            // Only a redirect counts as success, since a refused log-on answers with the page
            // itself.
            if (reply.StatusCode != HttpStatusCode.Found)
                throw new InvalidOperationException($"{userName} could not sign in.");
            return client;
        }

        /// <summary>
        /// Fields keep the order given, and a name may appear more than once.
        /// </summary>
        public static FormUrlEncodedContent Form(params (string Name, string Value)[] fields)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (var field in fields)
                pairs.Add(new KeyValuePair<string, string>(field.Name, field.Value));
            return new FormUrlEncodedContent(pairs);
        }

        /// <summary>
        /// Blocks on the task, as every helper here does, so the tests stay synchronous.
        /// </summary>
        public static string Text(HttpResponseMessage reply) => reply.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Posts the form fields and reads the JSON reply.
        /// </summary>
        public static JToken Post(HttpClient client, string url, params (string, string)[] fields) =>
            JToken.Parse(Text(client.PostAsync(url, Form(fields)).Result));

        public void Dispose()
        {
            // The web host is stopped first, while the server it calls is still up.
            Script("stop", _runDirectory);
            _server.Dispose();
        }

        private void Script(params string[] arguments)
        {
            var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
            start.ArgumentList.Add(_script);
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            // The script learns the server's port through this variable, which is why the server
            // is created before the first Script call.
            start.Environment["CONTINUA_SERVICE_PORT"] = _server.Port.ToString();
            using (var process = Process.Start(start))
            {
                // Output is drained before waiting, so a child that writes more than the pipe
                // holds cannot block on a full buffer.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }
    }
}
