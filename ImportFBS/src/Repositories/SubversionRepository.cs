namespace ImportFBS.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.XPath;

    using Continua.Modules.Builds.Common.Services.DataTransferObjects;
    using Continua.Plugins.DTO;

    
    /// <summary>
    /// A concrete implementation of a repository.
    /// </summary>
    class SubversionRepository : Repository
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SubversionRepository"/> class.
        /// </summary>
        /// <param name="xml">
        /// The XML.
        /// </param>
        /// <param name="defaultPassword">
        /// The default password.
        /// </param>
        /// <param name="fbsDefaultPollingInterval">
        /// The FBS default polling interval.
        /// </param>
        public SubversionRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval) : base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("Subversion", GetPluginProperties(xml, defaultPassword));
        }
        
        /// <summary>
        /// Gets the plugin properties.
        /// </summary>
        /// <param name="xml">
        /// The XML.
        /// </param>
        /// <param name="defaultPassword">
        /// The default password.
        /// </param>
        /// <returns>
        /// A list of PluginPropertyDTO objects
        /// </returns>
        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var svnRepoPath = GetRepoPath(xml);

            // The list holds the repository URL, the exported user name and the default password;
            // Username must be present in the XML.
            return new List<PlugInPropertyDTO>() { svnRepoPath, new PlugInPropertyDTO("UserName", xml.SelectSingleNode("Username").Value), new PlugInPropertyDTO("Password", defaultPassword) };
        }

        /// <summary>
        /// Gets the repo path.
        /// </summary>
        /// <param name="xml">
        /// The XML.
        /// </param>
        /// <returns>
        /// A PluginPropertyDTO possess the repository url
        /// </returns>
        private static PlugInPropertyDTO GetRepoPath(XPathNavigator xml)
        {
            var protocol = "";

            if (xml.SelectSingleNode("Method") != null)
            {
                switch (xml.SelectSingleNode("Method").Value)
                {
                    case "SVN":
                        protocol = "svn://";
                        break;
                    case "FILE":
                        protocol = "file://";
                        break;
                    case "HTTP":
                        protocol = "http://";
                        break;
                    case "HTTPS":
                        protocol = "https://";
                        break;
                    case "SSH":
                        protocol = "ssh://";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                protocol = "svn://";
            }

            if (xml.SelectSingleNode("SvnPath") != null)
            {
                return new PlugInPropertyDTO("RepositoryURL", string.Format("{0}{1}", protocol, xml.SelectSingleNode("SvnPath").Value));
            }

            // Without SvnPath a placeholder path is stored so the property exists and the user can
            // fill it in.
            return new PlugInPropertyDTO("RepositoryURL", string.Format("{0}{1}", protocol, "SVNPATH"));
        }

        /// <summary>
        /// Gets the match.
        /// </summary>
        /// <param name="repos">
        /// The repositories.
        /// </param>
        /// <returns>
        /// A repositoryDTO
        /// </returns>
        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            // Matching compares only the full URL, protocol included, ignoring case.
            var url = this.PlugIn.Properties.FirstOrDefault(x => x.Name == "RepositoryURL").Value;

            // Candidates without a RepositoryURL property are skipped instead of throwing.
            return repos.FirstOrDefault(x => x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepositoryURL") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepositoryURL").Value.ToLower() == url.ToLower());
        }

        /// <summary>
        /// Gets the html instructions.
        /// </summary>
        /// <returns>
        /// a string of text for instructions
        /// </returns>
        public override string GetHtmlInstructions()
        {
            return string.Format(@"<h2>{0} - Subversion Repository Created</h2>
                <p>Continua has used FinalBuilder Server's Subversion 'Select by SVN URI' property when setting Continua's 'Repository URL'. If you were previously connecting with 'Select by Working Folder' then please update the 'Repository URL' property in Continua.</p>
                <p>The 'Get Latest Automatically' property was ignored as Continua automatically manages your repositories and any changesets that are detected.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Subversion"));
        }
    }
}
