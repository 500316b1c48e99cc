/*
 * Builds a Team Foundation Server repository definition from a FinalBuilder Server XML element,
 * and finds an already existing repository that points at the same server and path. The
 * constructor passes the XML to GetPluginProperties and stores the resulting plugin in PlugIn. The
 * password comes from the caller's default and is not read from the XML. GetMatch reads Server and
 * RepoPath back out of PlugIn, so it depends on the constructor having filled them in.
 * GetHtmlInstructions builds the notes shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    class TFSRepository : Repository
    {
        public TFSRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            // The base constructor has already run with the same XML, so Name and polling settings
            // are set before the plugin is attached.
            PlugIn = new PlugInDTO("Team Foundation Server", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            return new List<PlugInPropertyDTO>
                       {
                           new PlugInPropertyDTO("Server", xml.SelectSingleNode("ServerName").Value),
                           new PlugInPropertyDTO("UserName", xml.SelectSingleNode("Username").Value),
                           new PlugInPropertyDTO("Password", defaultPassword),
                           new PlugInPropertyDTO("RepoPath", xml.SelectSingleNode("SourceControlPath").Value),
                           new PlugInPropertyDTO("Version", "TFS2010")
                       };
        }


        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            // A null collection gives null rather than throwing.
            if (repos == null) { return null; }

            string server = PlugIn.Properties.FirstOrDefault(x => x.Name == "Server").Value;
            string path = PlugIn.Properties.FirstOrDefault(x => x.Name == "RepoPath").Value;
            // The first candidate whose Server and RepoPath both match, ignoring case, is
            // returned, so "TFS01" matches "tfs01". Candidates missing either property are
            // skipped, and null is returned when none match.
            return repos.FirstOrDefault(
                x => x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Server") != null &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Server").Value.ToLower() == server.ToLower() &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepoPath") != null &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepoPath").Value.ToLower() == path.ToLower());
        }

        public override string GetHtmlInstructions()
        {
            return string.Format(@"<h2>{0} - TFS Repository Created</h2>
                <p>Continua could not import the password field from FinalBuilder Server to Continua. Please update this field to correctly connect to your TFS source.</p>
                <p>The properties 'Recurse', 'Get Latest' and 'Workspace' were not imported as Continua automatically handles all imports and will always recurse through your TFS sources.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("TFS"));
        }
    }
}
