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
    class PerforceRepository : Repository
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="PerforceRepository"/> class. 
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
        public PerforceRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval) :  base(xml, fbsDefaultPollingInterval)
        {
            // The plugin name "Perforce" selects the Continua repository type these properties
            // belong to.
            PlugIn = new PlugInDTO("Perforce", GetPluginProperties(xml, defaultPassword));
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
        /// A list of PluginPropertyDTO objects representing the plug in properties
        /// </returns>
        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();

            // Without a Server element a placeholder value is stored so the property still exists;
            // the user is told in the HTML notes to set server and port.
            if (xml.SelectSingleNode("Server") != null)
            {
                props.Add(new PlugInPropertyDTO("Server", xml.SelectSingleNode("Server").Value));
            }
            else
            {
                props.Add(new PlugInPropertyDTO("Server", "SetServer:SetPort"));
            }

            // Username is read without a null check, so the exported XML must contain it.
            props.Add(new PlugInPropertyDTO("UserName", xml.SelectSingleNode("Username").Value));
            // The real password is not carried over; the supplied default is used and the notes
            // ask the user to replace it.
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));

            var viewMap = GetViewMap(xml);

            // ViewMaps is added only when a Filespec was exported; GetMatch treats its absence as
            // an empty view map.
            if (viewMap != null)
            {
                props.Add(viewMap);
            }

            // Tickets are enabled only for a case-insensitive "true"; any other value or a missing
            // element leaves the property out.
            if (xml.SelectSingleNode("UseTicketBasedAuthentication") != null && xml.SelectSingleNode("UseTicketBasedAuthentication").Value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                props.Add(new PlugInPropertyDTO("UseTickets","true")); 
            }

            return props;
        }

        /// <summary>
        /// Gets the view map.
        /// </summary>
        /// <param name="xml">
        /// The XML.
        /// </param>
        /// <returns>
        /// The View Map PlugIn Property DTO
        /// </returns>
        private static PlugInPropertyDTO GetViewMap(XPathNavigator xml)
        {
            // Only the first line of a multi-line Filespec becomes the view map, e.g.
            // "//depot/a/..." followed by a newline and "//depot/b/..." keeps "//depot/a/...".
            if (xml.SelectSingleNode("Filespec") != null)
            {
                // Take only the first view map. The XML reader turns every line end into "\n".
                if (xml.SelectSingleNode("Filespec").Value.Contains("\n"))
                {
                    return new PlugInPropertyDTO("ViewMaps", xml.SelectSingleNode("Filespec").Value.Substring(0, xml.SelectSingleNode("Filespec").Value.IndexOf("\n")));
                }
                                       
                return new PlugInPropertyDTO("ViewMaps", xml.SelectSingleNode("Filespec").Value);
            }

            return null;       
        }

        /// <summary>
        /// Gets the match.
        /// </summary>
        /// <param name="repos">
        /// The repositories.
        /// </param>
        /// <returns>
        /// A RepositoryDTO object.
        /// </returns>
        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            var server = this.PlugIn.Properties.FirstOrDefault(x => x.Name == "Server").Value;
            var viewMapProperty = this.PlugIn.Properties.FirstOrDefault(x => x.Name == "ViewMaps");
            // An empty string here means a repository with no ViewMaps property can never match,
            // since the candidate must have that property.
            var viewmap = viewMapProperty != null ? viewMapProperty.Value : string.Empty;

            // Server and ViewMaps must both be present on the candidate and equal ignoring case.
            return repos.FirstOrDefault(x => x.PlugIn.Properties.FirstOrDefault(y => y.Name.Equals("Server")) != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name.Equals("Server")).Value.ToLower() == server.ToLower() 
                && x.PlugIn.Properties.FirstOrDefault(y => y.Name.Equals("ViewMaps")) != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name.Equals("ViewMaps")).Value.ToLower() == viewmap.ToLower());
        }
        
        /// <summary>
        /// Gets the HTML instructions.
        /// </summary>
        /// <returns>
        /// A string of text for instructions
        /// </returns>
        public override string GetHtmlInstructions()
        {
            return string.Format(@"<h2>{0} - Perforce Repository Created</h2>
                <p>Continua has used the defaultPassword for this Perforce repository. Please update this password to correctly connect to your Perforce source.</p>
                <p>Continua requires the server and port property to connect to your Perforce source. If this was not set in FinalBuilder Server then it will need to be configured in Continua before you can connect to your Perforce source.</p>
                <p>The property 'Sync Latest' was not imported into Continua as all syncing is handled automatically by Continua.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Perforce"));
        }
    }
}
