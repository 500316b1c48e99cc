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
    class MercurialRepository : Repository
    {
        /// <summary>  
        /// <b>Initializes a new instance of the <see cref="MercurialRepository" /> class.</b>  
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
        public MercurialRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval): base(xml, fbsDefaultPollingInterval)
        {
            // The plugin name passed here is the key Continua uses to pick the repository type;
            // properties are built from the exported XML node for this one repository.
            PlugIn = new PlugInDTO("Mercurial", GetPluginProperties(xml, defaultPassword));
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
        /// A list of PluginPropertyDTO objects.
        /// </returns>
        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();

            // An empty RemoteLocation element yields an empty string, which falls back to
            // Repository below; a missing element makes SelectSingleNode return null and this line
            // throws.
            var remoteLocation = xml.SelectSingleNode("RemoteLocation").Value;

            // For example, RemoteLocation "" and Repository "C:\repos\app" gives SourcePath
            // "C:\repos\app".
            var sourceRepoPath = string.IsNullOrEmpty(remoteLocation) ? xml.SelectSingleNode("Repository").Value : remoteLocation;
            props.Add(new PlugInPropertyDTO("SourcePath", sourceRepoPath));

            // A single branch is monitored only when IsRemoteBranch is exactly "true"
            // (case-sensitive) and a branch name is present; otherwise every branch is monitored.
            if (xml.SelectSingleNode("IsRemoteBranch").Value == "true" && !string.IsNullOrEmpty(xml.SelectSingleNode("RemoteBranch").Value))
            {
                props.Add(new PlugInPropertyDTO("BranchMonitorType", "SingleBranch"));
                props.Add(new PlugInPropertyDTO("DefaultBranch", xml.SelectSingleNode("RemoteBranch").Value));
            }
            else
            {
                props.Add(new PlugInPropertyDTO("BranchMonitorType", "AllBranches"));
                // With all branches monitored, the default branch is the Mercurial branch
                // literally named "default".
                props.Add(new PlugInPropertyDTO("DefaultBranch", "default"));
            }


            // GetMatch reads SourcePath, BranchMonitorType and DefaultBranch by name, so all three
            // must always be added above.
            props.Add(new PlugInPropertyDTO("PropertyNamespace", "Mercurial.Default"));
            
            return props;
        }

        /// <summary>
        /// Gets the match.
        /// </summary>
        /// <param name="repos">
        /// The repositories.
        /// </param>
        /// <returns>
        /// A RepositoryDTO object
        /// </returns>
        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            // These lookups rely on the properties built in GetPluginProperties; a missing name
            // would make FirstOrDefault return null and .Value throw.
            var sourceRepoPath = this.PlugIn.Properties.FirstOrDefault(x => x.Name == "SourcePath").Value;
            var branch = this.PlugIn.Properties.FirstOrDefault(x => x.Name == "BranchMonitorType").Value;
            var defaultBranch = this.PlugIn.Properties.FirstOrDefault(x => x.Name == "DefaultBranch").Value;

            // A candidate matches only when all three properties exist on it and agree ignoring
            // case; candidates lacking any of them are skipped rather than throwing.
            // Null when nothing matches, so the caller creates a new repository instead of reusing
            // one.
            return repos.FirstOrDefault(x => x.PlugIn.Properties.FirstOrDefault(y => y.Name == "SourcePath") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "SourcePath").Value.ToLower() == sourceRepoPath.ToLower()
                                             && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "BranchMonitorType") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "BranchMonitorType").Value.ToLower() == branch.ToLower()
                                             && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "DefaultBranch") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "DefaultBranch").Value.ToLower() == defaultBranch.ToLower());
        }

        /// <summary>
        /// Gets the HTML instructions.
        /// </summary>
        /// <returns>
        /// A string of text for html instruction
        /// </returns>
        public override string GetHtmlInstructions()
        {
            // {0} is this repository's name and {1} the shared property-collector help for
            // Mercurial.
            return string.Format(@"<h2>{0} - Mercurial Repository Created</h2>
                <p>When importing Mercurial repositories Continua will first try to match FinalBuilder Server's 'Remote Repository Connection String' to Continua's 'Source Path' property. If this is not set then it uses the 'Repository to Monitor' property.
                Check this field in Continua to make sure it is pointing to the correct repository.</p>
                <p>No username or password have been set on this repository in Continua. If your Mercurial repository requires authentication then please update these properties.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Mercurial"));
        }

    }
}
