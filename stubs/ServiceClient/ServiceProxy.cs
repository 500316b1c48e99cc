// Stand-in transport (see ServiceClientFactory.cs): a DispatchProxy that posts
// {contract, operation, parameterTypes, arguments} and reads back {result} or {fault}.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Continua.Shared.WCF.Client
{
    public class ServiceProxy : DispatchProxy
    {
        private Type _contract;
        private Uri _address;
        private IIdentity _identity;

        internal static TContract Create<TContract>(Uri address, IIdentity identity)
        {
            object proxy = Create<TContract, ServiceProxy>();
            var serviceProxy = (ServiceProxy)proxy;
            serviceProxy._contract = typeof(TContract);
            serviceProxy._address = address;
            serviceProxy._identity = identity;
            return (TContract)proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var call = new JObject
            {
                ["contract"] = _contract.FullName,
                ["operation"] = targetMethod.Name,
                ["parameterTypes"] = new JArray(targetMethod.GetParameters().Select(p => p.ParameterType.ToString())),
                ["arguments"] = JArray.FromObject(args ?? new object[0])
            };
            var request = (HttpWebRequest)WebRequest.Create(new Uri(_address, _contract.Name));
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["X-Continua-Identity"] = _identity?.Name ?? string.Empty;
            using (var body = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
            {
                body.Write(call.ToString(Formatting.None));
            }

            JObject reply;
            try
            {
                using (var response = request.GetResponse())
                    reply = Read(response);
            }
            catch (WebException e) when (e.Response != null)
            {
                using (e.Response)
                    reply = Read(e.Response);
                throw new FaultException((string)reply["fault"]);
            }
            return targetMethod.ReturnType == typeof(void) ? null : reply["result"].ToObject(targetMethod.ReturnType);
        }

        private static JObject Read(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return JObject.Parse(reader.ReadToEnd());
        }
    }
}
