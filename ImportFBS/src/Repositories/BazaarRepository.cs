/*
 * Turns a Bazaar entry in the XML into a Bazaar plug-in setup holding the repository URL and the
 * caller's default password, then finds an existing repository with the same URL.
 * GetHtmlInstructions gives the user an HTML note naming this repository, with property collector
 * help for Bazaar appended.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace ImportFBS.Repositories
{
    class BazaarRepository : Repository
    {
        public BazaarRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval): base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("Bazaar", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
             return new List<PlugInPropertyDTO>()
            {
                new PlugInPropertyDTO("RepositoryURL", xml.SelectSingleNode("Repository").Value),
                new PlugInPropertyDTO("Password", defaultPassword)
            };
        }

        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            // If this plug-in has no RepositoryURL property, the method returns null rather than
            // matching anything.
            PlugInPropertyDTO repositoryProperty = PlugIn.Properties.FirstOrDefault(x => x.Name == "RepositoryURL");

            if (repositoryProperty == null)
            {
                return null;
            }

            string url = repositoryProperty.Value;

            return repos.FirstOrDefault(x => x.PlugIn.Properties.Any(y => y.Name == "RepositoryURL") &&
                                                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepositoryURL").Value.ToLower() == url.ToLower());
        }

        public override string GetHtmlInstructions()
        {
            // {0} is filled from Name and {1} from the collector help for the "Bazaar" plug-in.
            return string.Format(@"<h2>{0} - Bazaar Repository Created</h2>
                <p>Please check the username and password fields on this bazaar repository to make sure that it can connect correctly.</p>
                <p>Bazaar Trigger Options were not imported as Continua automatically handles local repository updates.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Bazaar"));
        }
    }
}
