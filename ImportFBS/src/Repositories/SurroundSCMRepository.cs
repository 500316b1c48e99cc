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
    class SurroundSCMRepository : Repository
    {
        /// <summary>  
        /// <b>Initializes a new instance of the <see cref="SurroundSCMRepository" /> class.</b>  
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
        public SurroundSCMRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval) : base(xml, fbsDefaultPollingInterval)
        {
            // The plugin name "Surround SCM", with its space, identifies the Continua repository
            // type.
            PlugIn = new PlugInDTO("Surround SCM", GetPluginProperties(xml, defaultPassword));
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
        /// A list of PluginPropertyDTO obects
        /// </returns>
        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();

            // A missing Repository element is replaced by a placeholder so the property always
            // exists for GetMatch.
            if (xml.SelectSingleNode("Repository") != null)
            {
                props.Add(new PlugInPropertyDTO("Repository", xml.SelectSingleNode("Repository").Value));
            }
            else
            {
                props.Add(new PlugInPropertyDTO("Repository", "REPOSITORY PATH"));
            }

            // These elements are read without null checks, so the exported XML must contain
            // Recursive, Branch, SurroundServer, SurroundPort and Username.
            props.Add(new PlugInPropertyDTO("Recursive", xml.SelectSingleNode("Recursive").Value));
            props.Add(new PlugInPropertyDTO("Branch", xml.SelectSingleNode("Branch").Value));
            props.Add(new PlugInPropertyDTO("Server", xml.SelectSingleNode("SurroundServer").Value));
            props.Add(new PlugInPropertyDTO("ServerPort", xml.SelectSingleNode("SurroundPort").Value));
            props.Add(new PlugInPropertyDTO("UserName", xml.SelectSingleNode("Username").Value));
            // The stored password is not exported, so the default is used and the notes ask the
            // user to update it.
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));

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

            // Repository and Branch are always added by GetPluginProperties, so these lookups do
            // not return null.
            var repository = this.PlugIn.Properties.FirstOrDefault(x => x.Name == "Repository").Value;
            var branch = this.PlugIn.Properties.FirstOrDefault(x => x.Name == "Branch").Value;

            // A candidate matches only when both Repository and Branch exist on it and agree
            // ignoring case; server and port are not compared.
            return repos.FirstOrDefault(x => x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Repository") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Repository").Value.ToLower() == repository.ToLower()
                                             && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Branch") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Branch").Value.ToLower() == branch.ToLower());
        }

        /// <summary>
        /// Gets the HTML instructions.
        /// </summary>
        /// <returns>
        /// A string of text for instructions
        /// </returns>
        public override string GetHtmlInstructions()
        {
            // {0} is this repository's name and {1} the shared property-collector help for
            // Surround SCM.
            return string.Format(@"<h2>{0} - Surround SCM Repository Created</h2>
                <p>Continua uses the FinalBuilder Server's 'Select by Repository Path' property to populate the 'Repository Path' and 'Branch' properties in Continua. If you were using the working directory to point FinalBuilder Server to your repository, you will need to configure this manually.</p>
                <p>Continua was not able to port your Surround SCM password over to Continua. Please update the password property on this repository.</p>
                <p>The property 'Get When Triggering' was not transferred as Continua automatically manages all checkouts and will always have the latest version from source control.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Surround SCM"));
        }
    }
}
