/*
 * Turns the source-control entries of a Jenkins project XML into Continua repositories, saves them
 * through RepositoryHelper and returns the saved copies. ImportRepositoriesFromXml walks every
 * /project/scm node and hands it to one importer chosen by the node's class attribute. Each
 * importer builds a RepositoryDTO with plug-in properties, saves it, and writes Log lines and HTML
 * report notes through the members inherited from JenkinsImport. Subversion and Git can produce
 * several repositories from one node, while Mercurial and Perforce produce at most one. The
 * returned list is what ImportTriggers later uses to build one repository trigger per repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.IO;
using Continua.Import;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Modules.Builds.Common;
using Continua.Common.Services.DataTransferObjects;

namespace ImportJenkins
{
    /// <summary>
    /// Holds a RepositoryHelper built from the same connection and output paths as the base class,
    /// so saving and reporting use the same targets.
    /// </summary>
    internal class ImportRepositories : JenkinsImport
    {
        /// <summary>
        /// Does all saving; every importer replaces its DTO with the value this helper returns.
        /// </summary>
        private readonly RepositoryHelper _repoHelper;

        public ImportRepositories(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath) 
        {
            _repoHelper = new RepositoryHelper(conn, logPath, htmlPath);
        }

        /// <summary>
        /// Returns the saved repositories for the configuration, or null if an exception escapes an
        /// importer and reaches the catch below. A project with no scm nodes, or only unsupported
        /// ones, gives an empty list.
        /// </summary>
        public List<RepositoryDTO> ImportRepositoriesFromXml(XPathDocument doc, ConfigurationDTO configuration)
        {
            try
            {
                XPathNodeIterator iterator = Common.GetXmlIterator(doc, "/project/scm");
                List<RepositoryDTO> repositories = new List<RepositoryDTO>();
                List<RepositoryDTO> newDTOs = null;
                RepositoryDTO newDTO = null;

                // Project XML can hold more than one scm node, and each is imported on its own.
                while (iterator.MoveNext())
                {
                    // The Jenkins plug-in class name selects the importer, and the importer gets
                    // the iterator positioned on the current scm node.
                    switch (iterator.Current.GetAttribute("class", ""))
                    {
                        case "hudson.scm.SubversionSCM":
                            // ImportSubversion returns null when it catches an error, which adds
                            // nothing here and does not stop the loop.
                            newDTOs = ImportSubversion(iterator, configuration);
                            foreach (RepositoryDTO dto in newDTOs ?? new List<RepositoryDTO>())
                            {
                                repositories.Add(dto);
                            }
                            break;
                        case "hudson.plugins.git.GitSCM":
                            // ImportGit catches errors per remote and always returns a list,
                            // possibly empty, so no null check is needed here.
                            newDTOs = ImportGit(iterator, configuration);
                            foreach (RepositoryDTO dto in newDTOs)
                            {
                                repositories.Add(dto);
                            }
                            break;
                        case "hudson.plugins.mercurial.MercurialSCM":
                            // Mercurial and Perforce give a single repository, or null when it was
                            // not saved or an error was caught.
                            newDTO = ImportMercurial(iterator, configuration);
                            if (newDTO != null)
                                repositories.Add(newDTO);
                            break;
                        case "hudson.plugins.perforce.PerforceSCM":
                            newDTO = ImportPerforce(iterator, configuration);
                            if (newDTO != null)
                                repositories.Add(newDTO);
                            break;
                        // Any other SCM class is skipped without a log entry.
                        default:
                            break;
                    }
                }
                return repositories;
            }
            catch (Exception ex)
            {
                // Reached when something outside the importers' own catches throws; the
                // repositories gathered so far are dropped and null is returned.
                Log.WriteLine("The following error occurred adding repositories to the configuration '{0}': {1}", configuration.Name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates one repository per child of the scm node's locations element. Any exception,
        /// including a missing locations or remote element, is caught below and makes the whole
        /// call return null, even for locations already saved.
        /// </summary>
        private List<RepositoryDTO> ImportSubversion(XPathNodeIterator iterator, ConfigurationDTO configuration)
        {
            try
            {
                List<RepositoryDTO> repositories = new List<RepositoryDTO>();
                // Names are only checked against the ones made in this call, not against
                // repositories that already exist in the configuration.
                List<string> existingNames = new List<string>();

                // SelectChildren with XPathNodeType.All visits every child node of locations, one
                // per Subversion location.
                XPathNodeIterator subIterator = iterator.Current.SelectSingleNode("locations").SelectChildren(XPathNodeType.All);

                while (subIterator.MoveNext())
                {
                    string importDetails = "";
                    XPathNavigator location = subIterator.Current;
                    RepositoryDTO repo = new RepositoryDTO();
                    
                    //Name
                    string name = string.Format("Subversion-{0}", configuration.Name);

                    // With configuration 'Web' and two locations, the first gets 'Subversion-Web';
                    // for the second the name is taken, the loop tries 'Subversion-Web_1', finds
                    // it free and uses it; a third would end at 'Subversion-Web_2'.
                    if (existingNames.Exists(x => { return x.Equals(name, StringComparison.InvariantCultureIgnoreCase); }))
                    {
                        int i = 1;
                        string moddedName = name;
                        while (existingNames.Exists(x => { return x.Equals(moddedName, StringComparison.InvariantCultureIgnoreCase); }))
                        {
                            moddedName = string.Format("{0}_{1}", name, i);
                            i++;
                        }
                        name = moddedName;
                    }
                    repo.Name = name;
                    existingNames.Add(name);

                    importDetails = string.Format("<h2>{0} - Subversion Repository Created</h2>", repo.Name);

                    repo.Description = "Subversion repository imported from Jenkins";

                    //Interval
                    repo.Interval = 0;

                    //ExcludePatterns
                    if (iterator.Current.SelectSingleNode("excludedRegions") != null)
                    {
                        // excludedRegions is read from the scm node, not the location, so every
                        // location of this node gets the same exclude patterns.
                        repo.ExcludePatterns = iterator.Current.SelectSingleNode("excludedRegions").Value;
                        importDetails += string.Format("<p>Exclude patterns have been transferred over to repository '{0}'. Continua uses ant patterns for matching exclude patterns to files and folders. These exclude patterns may need to be configured to work correctly with this repository.</p>", repo.Name);
                    }

                    List<PlugInPropertyDTO> properties = new List<PlugInPropertyDTO>();

                    //RepositoryURL
                    properties.Add(new PlugInPropertyDTO("RepositoryURL", location.SelectSingleNode("remote").Value));

                    // The only plug-in property is the location's remote URL, so any other Jenkins
                    // location settings are left behind.
                    repo.PlugIn = new PlugInDTO("Subversion", properties);

                    repo.SkipValidation = true;
                    repo.Enabled = true;
                    repo.Configuration = new EntityDTO(configuration.Id, configuration.Name);

                    // A null result counts as not saved: nothing is logged or reported and the
                    // location is left out of the list.
                    repo = _repoHelper.SaveRepository(repo);

                    if (repo != null)
                    {
                        Log.WriteLine("The subversion repository '{0}' was successfully added to the configuration '{1}'", repo.Name, configuration.Name);
                        HtmlWriter.WriteLine(importDetails);
                        repositories.Add(repo);
                    }
                }

                // These general notes are written once per scm node, after all its locations, and
                // only if at least one repository was saved.
                if (repositories.Count() > 0)
                {
                    HtmlWriter.WriteLine("<p>When importing a subversion repository from Jenkins to Continua, the 'Local module directory' and 'Check-out Strategy' options are not carried over as all checkouts are handled automatically in Continua.</p>");
                    HtmlWriter.WriteLine("<p>The following properties were not imported into Continua:<ul><li>Included Regions</li><li>Excluded Users</li><li>Excluded Commit Messages</li><li>Exclusion revprop name</li></ul></p>");
                }

                return repositories;
            }
            catch (Exception ex)
            {
                // Returns null rather than a partial list, which ImportRepositoriesFromXml turns
                // into adding nothing.
                Log.WriteLine("The following error occurred adding a subversion repository to the configuration '{0}': {1}", configuration.Name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates one Git repository per child of userRemoteConfigs. Each remote has its own try,
        /// so a failing remote is logged and the next one is still imported.
        /// </summary>
        private List<RepositoryDTO> ImportGit(XPathNodeIterator iterator, ConfigurationDTO configuration)
        {
            List<RepositoryDTO> repositories = new List<RepositoryDTO>();
            // A missing userRemoteConfigs node gives no remotes and so no repositories.
            XPathNodeIterator subIterator = iterator.Current.SelectSingleNode("userRemoteConfigs")?.SelectChildren(XPathNodeType.All);
            List<string> existingNames = new List<string>();

            // The null test covers the missing userRemoteConfigs case before MoveNext is called.
            while (subIterator != null && subIterator.MoveNext())
            {
                string importDetails = "";
                try 
                {
                    RepositoryDTO repo = new RepositoryDTO();
                    XPathNavigator remote = subIterator.Current;
                    
                    List<PlugInPropertyDTO> properties = new List<PlugInPropertyDTO>();

                    // The remote's own name element is used when it has text; an empty one falls
                    // back to 'Git-' plus the configuration name.
                    string name = remote.SelectSingleNode("name").Value;
                    if (string.IsNullOrEmpty(name))
                    {
                        name = string.Format("Git-{0}", configuration.Name);
                    }

                    // Same suffix scheme as Subversion: a second remote with a taken name
                    // 'Git-Web' becomes 'Git-Web_1'.
                    if (existingNames.Exists(x => { return x.Equals(name, StringComparison.InvariantCultureIgnoreCase); }))
                    {
                        int i = 1;
                        string moddedName = name;
                        while (existingNames.Exists(x => { return x.Equals(moddedName, StringComparison.InvariantCultureIgnoreCase); }))
                        {
                            moddedName = string.Format("{0}_{1}", name, i);
                            i++;
                        }
                        name = moddedName;
                    }
                    repo.Name = name;
                    existingNames.Add(name);

                    importDetails = string.Format("<h2>{0} - Git Repository Created</h2>", repo.Name);

                    // exclusions
                    if (iterator.Current.SelectSingleNode("excludedRegions") != null)
                    {
                        // Like Subversion, exclusions come from the scm node and are copied to
                        // every remote's repository.
                        repo.ExcludePatterns = iterator.Current.SelectSingleNode("excludedRegions").Value;
                        importDetails += string.Format("<p>Exclude patterns have been transferred over to repository '{0}'. Continua uses ant patterns for matching exclude patterns to files and folders. These exclude patterns may need to be configured to work correctly with this repository.</p>", repo.Name);
                    }

                    // repository url
                    properties.Add(
                        new PlugInPropertyDTO(
                            "RepositoryURL",
                            remote.SelectSingleNode("url").Value));

                    // refspec
                    if (remote.SelectSingleNode("refspec") != null && !string.IsNullOrEmpty(remote.SelectSingleNode("refspec").Value))
                    {
                        // A non-empty refspec turns on fetching of other refs and passes the
                        // refspec text through unchanged.
                        properties.Add(new PlugInPropertyDTO("FetchOtherRefs", "true"));
                        properties.Add(new PlugInPropertyDTO("OtherRefs", remote.SelectSingleNode("refspec").Value));
                    }

                    // recursive
                    if (iterator.Current.SelectSingleNode("recursiveSubmodules") != null && iterator.Current.SelectSingleNode("recursiveSubmodules").Value == "true")
                    {
                        // Only the exact string 'true' turns on recursive submodules; any other
                        // value, or no element, leaves the property out.
                        properties.Add(new PlugInPropertyDTO("Recursive", "true"));
                    }

                    repo.Description = "Git repository imported from Jenkins";

                    // Interval
                    repo.Interval = 0;

                    //Branch monitor
                    properties.Add(new PlugInPropertyDTO("BranchMonitorType", "AllBranches"));

                    //Default Branch
                    string defaultBranch = iterator.Current.SelectSingleNode("branches/hudson.plugins.git.BranchSpec/name")?.Value;

                    // Uses the first BranchSpec name when it exists and has text; this is the same
                    // path that gave defaultBranch above.
                    if (iterator.Current.SelectSingleNode("branches") != null &&
                        iterator.Current.SelectSingleNode("branches").SelectSingleNode("hudson.plugins.git.BranchSpec") != null &&
                        iterator.Current.SelectSingleNode("branches").SelectSingleNode("hudson.plugins.git.BranchSpec").SelectSingleNode("name") != null &&
                        !string.IsNullOrEmpty(iterator.Current.SelectSingleNode("branches").SelectSingleNode("hudson.plugins.git.BranchSpec").SelectSingleNode("name").Value))
                    {
                        properties.Add(new PlugInPropertyDTO("DefaultBranch", defaultBranch));
                    }
                    else
                    {
                        // With no usable branch name, 'default' is stored as the default branch.
                        properties.Add(new PlugInPropertyDTO("DefaultBranch", "default"));
                    }

                    repo.PlugIn = new PlugInDTO("Git", properties);

                    repo.SkipValidation = true;
                    repo.Enabled = true;
                    repo.Configuration = new EntityDTO(configuration.Id, configuration.Name);
                    // Unlike Subversion, no success line goes to the log here; only the HTML
                    // details are written for saved repositories.
                    repo = _repoHelper.SaveRepository(repo);

                    if (repo != null)
                    {
                        repositories.Add(repo);
                        HtmlWriter.WriteLine(importDetails);
                    }
                }
                catch (Exception ex)
                {
                    // Logs and continues with the next remote, so the returned list holds only the
                    // remotes that were saved.
                    Log.WriteLine("The following error occurred adding a git repository to the configuration '{0}': {1}", configuration.Name, ex.Message);
                }

                
            }

            // The credentials note is written once, after all remotes, when at least one
            // repository was saved.
            if (repositories.Count() > 0)
            {
                HtmlWriter.WriteLine("<p>To finish configuring this Git repository you will need to enter your Git username and password in the repositories section of the configuration editor.</p>");
            }

            return repositories;
        }

        /// <summary>
        /// Builds a single repository named 'Mercurial-' plus the configuration name, with no
        /// suffix check, and returns the saved copy or null on failure.
        /// </summary>
        private RepositoryDTO ImportMercurial(XPathNodeIterator iterator, ConfigurationDTO configuration)
        {
            try
            {
                string importDetails = "";
                RepositoryDTO repo = new RepositoryDTO();

                XPathNavigator mercurial = iterator.Current;
                List<PlugInPropertyDTO> properties = new List<PlugInPropertyDTO>();

                // name
                repo.Name = string.Format("Mercurial-{0}", configuration.Name);

                // The heading is prepared before saving but only written if the save returns a
                // repository.
                importDetails = string.Format("<h2>{0} - Mercurial Repository Created</h2>", repo.Name);

                repo.Description = "Mercurial repository imported from Jenkins";

                // Interval
                repo.Interval = 0;

                // repository url
                if (mercurial.SelectSingleNode("source") != null)
                {
                    properties.Add(
                        new PlugInPropertyDTO(
                            "SourcePath",
                            mercurial.SelectSingleNode("source").Value));
                }

                // exclusions
                if (mercurial.SelectSingleNode("modules") != null)
                {
                    string modules = mercurial.SelectSingleNode("modules").Value;
                    // Module separators become line breaks; for 'src, lib docs,tests' the three
                    // replacements give 'src', 'lib', 'docs' and 'tests' on separate lines. The
                    // order matters, as replacing ',' first would leave the space from ', ' and
                    // add an empty line.
                    modules = modules.Replace(", ", "\n").Replace(" ", "\n").Replace(",", "\n");
                    repo.ExcludePatterns = modules;
                    importDetails += "<p>Modules have been imported into this repository's exclude property which uses Ant patterns to exclude files and folders. Please check these values match against the ant values correctly.</p>";
                }

                // branch
                if (mercurial.SelectSingleNode("branch") != null && !string.IsNullOrEmpty(mercurial.SelectSingleNode("branch").Value))
                {
                    // A non-empty branch means only that branch is monitored.
                    properties.Add(
                            new PlugInPropertyDTO(
                                "BranchMonitorType",
                                "SingleBranch"));
                    properties.Add(
                            new PlugInPropertyDTO(
                                "Branch",
                                mercurial.SelectSingleNode("branch").Value));
                }
                else
                {
                    // Without a branch every branch is monitored, with 'default' as the default
                    // branch.
                    properties.Add(
                            new PlugInPropertyDTO(
                                "BranchMonitorType",
                                "AllBranches"));

                    properties.Add(
                            new PlugInPropertyDTO(
                                "DefaultBranch",
                                "default"));
                }

                repo.PlugIn = new PlugInDTO("Mercurial", properties);

                repo.SkipValidation = true;
                repo.Enabled = true;
                repo.Configuration = new EntityDTO(configuration.Id, configuration.Name);
                // All the notes below are only added and written when the save returns a
                // repository.
                repo = _repoHelper.SaveRepository(repo);

                if (repo != null)
                {
                    importDetails += "<p>To finish configuring this Mercurial repository you will need to enter your Mercurial username and password in the repositories section of the configuration editor.</p>";
                    importDetails += "<p>The property 'Mercurial Version' could not be imported into Continua as Continua specifies this using Property Collectors. If Continua cannot find your installation of mercurial, then you may need to add it to the property collector under the administration section.</p>";
                    importDetails += "<p>The property 'Clean Build' is not required in Continua. Each build run in Continua always registers its own artifacts and will never be contaminated by old builds.</p>";
                    HtmlWriter.WriteLine(importDetails);
                }

                return repo;
            }
            catch (Exception ex)
            {
                Log.WriteLine("The following error occurred adding a mercurial repository to the configuration '{0}': {1}", configuration.Name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a single repository named 'Perforce-' plus the configuration name from the p4
        /// elements of the scm node. p4Port is required; without it nothing is saved and null is
        /// returned.
        /// </summary>
        private RepositoryDTO ImportPerforce(XPathNodeIterator iterator, ConfigurationDTO configuration)
        {
            try
            {
                string importDetails = "";
                RepositoryDTO repo = new RepositoryDTO();

                XPathNavigator perforce = iterator.Current;
                List<PlugInPropertyDTO> properties = new List<PlugInPropertyDTO>();

                // name
                repo.Name = string.Format("Perforce-{0}", configuration.Name);

                repo.Description = "Perforce repository imported from Jenkins";

                // Interval
                repo.Interval = 0;

                // Kept outside the property list so the report can later tell whether either
                // credential was missing.
                string password = null;
                string username = null;

                // Username
                if (perforce.SelectSingleNode("p4User") != null)
                {
                    username = perforce.SelectSingleNode("p4User").Value;
                    properties.Add(
                        new PlugInPropertyDTO(
                            "UserName",
                            username));
                }

                // Password
                if (perforce.SelectSingleNode("p4Passwd") != null)
                {
                    password = perforce.SelectSingleNode("p4Passwd").Value;
                    properties.Add(
                        new PlugInPropertyDTO(
                            "Password",
                            password));
                }

                // Server
                if (perforce.SelectSingleNode("p4Port") != null)
                {
                    properties.Add(
                            new PlugInPropertyDTO(
                                "Server",
                                perforce.SelectSingleNode("p4Port").Value));
                }
                else
                {
                    // Returns before the heading is built and before any save, so no HTML is
                    // written for this repository.
                    Log.WriteLine("Perforce repository '{0}' could not be created as the field 'P4PORT' is required to create a perforce repository", repo.Name);
                    return null;
                }

                // The heading is set only once the required server is known, and replaces the
                // empty starting text.
                importDetails = string.Format("<h2>{0} - Perforce Repository Created</h2>", repo.Name);

                // View Maps
                if (perforce.SelectSingleNode("projectPath") != null)
                {
                    
                    properties.Add(
                        new PlugInPropertyDTO(
                        "ViewMaps",
                        perforce.SelectSingleNode("projectPath").Value));
                }
                else
                {
                    // With no projectPath the ViewMaps property is left out and the report
                    // explains that only View Maps are accepted.
                    importDetails += "<p>Continua only accepts the Client View Type 'View Maps', not 'View Map from File' or 'Stream'. If your 'Client View Type' has been configured to either of these settings then your Perforce repository will need to be configured to use View Maps.</p>";
                }

                repo.PlugIn = new PlugInDTO("Perforce", properties);

                // exclusions
                if (perforce.SelectSingleNode("excludedFiles") != null)
                {
                    // Exclusions are copied as-is from excludedFiles, with no conversion like the
                    // Mercurial modules.
                    repo.ExcludePatterns = perforce.SelectSingleNode("excludedFiles").Value;
                }

                repo.SkipValidation = true;
                repo.Enabled = true;
                repo.Configuration = new EntityDTO(configuration.Id, configuration.Name);
                repo = _repoHelper.SaveRepository(repo);

                if (repo != null)
                {
                    // The credentials note appears if either the user or the password element was
                    // missing; an empty element still counts as present.
                    if (password == null || username == null)
                    {
                        importDetails += "<p>To finish configuring this Perforce repository you will need to enter your Perforce username and password in the repositories section of the configuration editor.</p>";
                    }
                    HtmlWriter.WriteLine(importDetails);
                }

                return repo;
            }
            catch (Exception ex)
            {
                Log.WriteLine("The following error occurred adding a perforce repository to the configuration '{0}': {1}", configuration.Name, ex.Message);
                return null;
            }
        }
    }
}
