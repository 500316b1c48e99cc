/*
 * Base class for import steps that holds the shared connection plus each step's own log and HTML
 * report writers, and runs service calls under the connection's identity.
 */
using System;
using System.ServiceModel;
using System.Xml.XPath;

using Continua.Common.Services.Contracts;
using Continua.Shared.WCF.Client;

namespace Continua.Import
{
    public abstract class ContinuaImport
    {
        private readonly ContinuaConnection _connection;
        protected XPathDocument XmlDoc { get; set; }

        protected Logger Log;
        protected HtmlWriter HtmlWriter;

        public ContinuaImport(ContinuaConnection conn, string logPath, string htmlPath)
        {
            _connection = conn;
            Log = new Logger(logPath);
            HtmlWriter = new HtmlWriter(htmlPath);
        }

        /// <summary>
        /// A new client is created for every call and disposed in finally even if the action
        /// throws; the exception still reaches the caller, and results come back only through
        /// variables the lambda captures.
        /// </summary>
        public void With<TService>(Action<TService> action) where TService : class
        {
            var client = ServiceClientFactory<TService>.CreateClient(_connection.Identity);
            try
            {
                action(client.Proxy);
            }
            finally
            {
                client.Dispose();
            }
        }

        public bool IsAdministrator()
        {
            var isAdmin = false;
            With<IMembershipService>(x => { isAdmin = x.IsAdministrator(); });

            if (!isAdmin)
            {
                Log.WriteLine("You do not have permission to run the current import. Only Continua administrators can import settings into Continua.");
            }
            return isAdmin;
        }
    }
}
