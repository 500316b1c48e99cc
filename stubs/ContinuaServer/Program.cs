// Stand-in for the build server (which commands build agents and is not rebuilt here): it serves
// the service contracts of Continua.Common over HTTP on 127.0.0.1, doing the work on its own
// in-memory state. Start: dotnet ContinuaServer.dll [--port 9000] [--data state.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Continua.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ContinuaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = Option(args, "--port") ?? "9000";
            var data = Option(args, "--data");
            var state = data == null ? new ServerState() : JsonConvert.DeserializeObject<ServerState>(File.ReadAllText(data));
            state.Prepare();
            var services = new Dictionary<string, object>
            {
                [typeof(IMembershipService).FullName] = new MembershipService(state),
                [typeof(IProjectService).FullName] = new ProjectService(state),
                [typeof(IConfigurationService).FullName] = new ConfigurationService(state),
                [typeof(IRepositoryService).FullName] = new RepositoryService(state),
                [typeof(IBuildService).FullName] = new BuildService(state),
                [typeof(IAgentRegistrationService).FullName] = new AgentRegistrationService(state),
                [typeof(IIssueService).FullName] = new IssueService(state)
            };
            services[typeof(IVariablesService).FullName] = new VariablesService(state);
            services[typeof(IBuildExpirationPolicyService).FullName] = new BuildExpirationPolicyService(state);
            services[typeof(ICoreService).FullName] = new CoreService(state, services);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"Continua stand-in server listening on http://127.0.0.1:{port}/");
            while (true)
            {
                var context = listener.GetContext();
                JObject reply;
                try
                {
                    reply = new JObject { ["result"] = Dispatch(services, state, context.Request) };
                }
                catch (Exception e)
                {
                    var fault = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    reply = new JObject { ["fault"] = fault.Message };
                    context.Response.StatusCode = 500;
                }
                var body = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static JToken Dispatch(Dictionary<string, object> services, ServerState state, HttpListenerRequest request)
        {
            JObject call;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                call = JObject.Parse(reader.ReadToEnd());
            var contract = (string)call["contract"];
            var operation = (string)call["operation"];
            var parameterTypes = call["parameterTypes"].Select(t => (string)t).ToArray();
            services.TryGetValue(contract, out var service);
            var method = service?.GetType().GetMethods().FirstOrDefault(m => m.Name == operation
                && m.GetParameters().Select(p => p.ParameterType.ToString()).SequenceEqual(parameterTypes));
            if (method == null)
                throw new InvalidOperationException($"The operation {contract}.{operation} is not available on this server.");

            state.Caller = request.Headers["X-Continua-Identity"];
            var arguments = method.GetParameters().Select((p, i) => call["arguments"][i].ToObject(p.ParameterType)).ToArray();
            var result = method.Invoke(service, arguments);
            return result == null ? JValue.CreateNull() : JToken.FromObject(result);
        }

        private static string Option(string[] args, string name)
        {
            var index = Array.IndexOf(args, name);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
