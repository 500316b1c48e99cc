// Stand-in for the WCF client plumbing that reaches the build server: each call on Proxy is
// posted as JSON, with the caller's identity name, to the stand-in server (stubs/ContinuaServer)
// at hostName and the port in CONTINUA_SERVICE_PORT (default 9000).
using System;
using System.Security.Principal;
using System.ServiceModel;

namespace Continua.Shared.WCF.Client
{
    public static class ServiceClientFactory<TContract> where TContract : class
    {
        public static ServiceClient<TContract> CreateClient(IIdentity identity, string hostName = "localhost", TransferMode transferMode = TransferMode.Streamed)
        {
            var port = Environment.GetEnvironmentVariable("CONTINUA_SERVICE_PORT");
            var address = new Uri($"http://{hostName}:{(string.IsNullOrEmpty(port) ? "9000" : port)}/");
            return new ServiceClient<TContract>(ServiceProxy.Create<TContract>(address, identity));
        }
    }

    public sealed class ServiceClient<TContract> : IDisposable where TContract : class
    {
        internal ServiceClient(TContract proxy)
        {
            Proxy = proxy;
        }

        public TContract Proxy { get; private set; }

        public void Dispose()
        {
            Proxy = null;
        }
    }
}
