/*
 * Builds an Accurev plug-in setup from the Server, Username, Depot and Stream child elements of an
 * XML entry, using the caller's default password instead of a value from the XML. GetMatch reads
 * back the values the constructor stored in PlugIn and looks for an existing repository with the
 * same server, depot and stream.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace ImportFBS.Repositories
{
    class AccurevRepository : Repository
    {
        public AccurevRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval) : base(xml, fbsDefaultPollingInterval)
        {
            // The base constructor runs first with the XML and polling interval. Only then is
            // PlugIn filled, which GetMatch relies on.
            PlugIn = new PlugInDTO("Accurev", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            // Element paths are relative to the navigator's current node. The XML element is
            // Username but the stored property is UserName.
            return new List<PlugInPropertyDTO>()
            {
                new PlugInPropertyDTO("Server", xml.SelectSingleNode("Server").Value),
                new PlugInPropertyDTO("UserName", xml.SelectSingleNode("Username").Value),
                new PlugInPropertyDTO("Password", defaultPassword),
                new PlugInPropertyDTO("Depot", xml.SelectSingleNode("Depot").Value),
                new PlugInPropertyDTO("Stream", xml.SelectSingleNode("Stream").Value),
            };
        }

        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            string server = PlugIn.Properties.FirstOrDefault(x => x.Name == "Server").Value;
            string depot = PlugIn.Properties.FirstOrDefault(x => x.Name == "Depot").Value;
            string stream = PlugIn.Properties.FirstOrDefault(x => x.Name == "Stream").Value;

            // A candidate must have all three properties, and each must be equal under ToLower;
            // for example, Depot "Main" matches "MAIN". UserName and Password are not compared,
            // and the result is null when nothing matches.
            return repos.FirstOrDefault(x => x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Depot") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Depot").Value.ToLower() == depot.ToLower() &&
                                                    x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Stream") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Stream").Value.ToLower() == stream.ToLower() &&
                                                    x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Server") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Server").Value.ToLower() == server.ToLower());
        }

        public override string GetHtmlInstructions()
        {
            // Accurev has no instruction text, so callers receive null.
            return null;
        }
    }
}
