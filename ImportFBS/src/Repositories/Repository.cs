/*
 * Base for repository definitions read from an FBS export: the constructor fills the shared
 * RepositoryDTO fields from a repository XML node, and each subclass supplies its plug-in
 * properties, its matching against existing Continua repositories and its help text.
 * ConvertToRepositoryDTO reduces the result to a plain DTO, and SetNonMatchingName renames it so
 * it does not clash with existing repository names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    abstract class Repository : RepositoryDTO
    {
        /// <summary>
        /// Parsed FBS default polling interval; GetInterval uses it when a repository's own
        /// interval is 0. It stays 0 when the setting is not a number.
        /// </summary>
        readonly int fbsDefaultPollingInterval;

        abstract protected List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword);

        abstract public RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos);

        /// <summary>
        /// Instructions for the supporting pages for importing 
        /// into Continua.
        /// </summary>
        abstract public string GetHtmlInstructions();

        protected Repository(XPathNavigator xml, string fbsDefaultPollingInterval)
        {
            // Spaces are removed, so 'My Repo' becomes 'MyRepo'.
            Name = xml.SelectSingleNode("Name").Value.Replace(" ", "");
            Description = xml.SelectSingleNode("Description").Value;
            SkipValidation = true;
            Enabled = true;

            // Must be set before GetInterval runs below, since that method reads it for a zero
            // interval; TryParse leaves 0 when parsing fails.
            int.TryParse(fbsDefaultPollingInterval, out this.fbsDefaultPollingInterval);

            if (xml.SelectSingleNode("ExcludeFiles") != null)
                ExcludePatterns = xml.SelectSingleNode("ExcludeFiles").Value.Replace(";", "\n");

            GetInterval(xml);
        }

        /// <summary>
        /// Copies only the shared fields into a plain RepositoryDTO.
        /// </summary>
        public RepositoryDTO ConvertToRepositoryDTO()
        {
            return new RepositoryDTO()
                                     {
                                         Name = Name,
                                         PlugIn = PlugIn,
                                         Description = Description,
                                         Interval = Interval,
                                         ExcludePatterns = ExcludePatterns,
                                         SkipValidation = SkipValidation,
                                         Enabled = Enabled
                                     };
        }

        /// <summary>
        /// The value is read as milliseconds and mapped to seconds in steps. For example, 4500
        /// gives 30, 8000 gives 60, 20000 gives 300 and 45000 gives 1800. A value of 0 maps the
        /// default interval the same way. A negative value gives 30. A non-numeric value leaves Interval
        /// unchanged.
        /// </summary>
        protected void GetInterval(XPathNavigator xml)
        {
            int poll;
            if (int.TryParse(xml.SelectSingleNode("PollingInterval").Value, out poll))
            {
                if (poll == 0)
                    poll = fbsDefaultPollingInterval;
                // The bounds are inclusive, so exactly 10000 gives 60 and exactly 30000 gives 300;
                // if both the interval and the default are 0, the result is 30.
                if (poll <= 4500)
                    Interval = 30;
                else if (poll <= 10000)
                    Interval = 60;
                else if (poll <= 30000)
                    Interval = 300;
                else if (poll >= 30000)
                    Interval = 1800;
            }
        }

        protected static string GetPropertyCollectorHelp(string repoType)
        {
            // Every {0} is replaced by repoType, and the verbatim string keeps its line breaks and
            // indentation inside the HTML.
            return
                string.Format(@"
                <p>
                    Continua will try to automatically link your {0} repository to your installed {0} instance. 
                    If you have installed {0} in a non-standard location then it may need to be linked manually. Continua uses property connectors to link repositories to {0} install instances.
                    If the default property collectors cannot find an installed copy of {0} then you will need to create a new property collector that points to your {0} install.
                    Property collectors can be created in the Property Collector section under Administration. 
                </p>
                <p>
                    Continua uses Ant patterns for all exclude file pattern matches. Excludes have been imported, however these may need to be checked to ensure they are excluding the correct files.
                    For more information on Ant patterns see the Continua Wiki.
                </p>
            ", repoType);
        }

        /// <summary>
        /// Appends _0, _1 and so on to the original name until no repository in repos has it; with
        /// 'Repo' and 'Repo_0' taken, the name becomes 'Repo_1'. The match is case-sensitive, and a
        /// null list leaves the name unchanged.
        /// </summary>
        public void SetNonMatchingName(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
                return;

            string newName = Name;
            int i = 0;

            while (repos.Any(x => x.Name == newName))
            {
                newName = string.Format("{0}_{1}", Name, i);
                i++;
            }
            
            Name = newName;
        }
    }
}
