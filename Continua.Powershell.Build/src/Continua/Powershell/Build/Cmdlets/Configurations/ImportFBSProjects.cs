/*
 * Imports an XML document of ProjectDef entries into projects, configurations, source repositories
 * and configuration variables, and records progress in a text log. ExecuteService opens the log
 * and walks each /ArrayOfProjectDef/ProjectDef node. For each node it calls ImportProject, then
 * ImportConfiguration with that project, then ImportRepositoriesAndTriggers and ImportVariables
 * with that configuration. A null result from an earlier step skips the later steps for that node
 * only. Every helper writes to the shared log field, so the helpers must run inside ExecuteService
 * after the log is opened and before the finally block closes it.
 */
using System.Linq;
using System.Management.Automation;
using System.Xml.XPath;
using File = Alphaleonis.Win32.Filesystem.File;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Powershell.Cmdlets;
using System;
using Continua.Powershell.Build.Common.Cmdlets.Shared.FBSUtils;
using System.IO;
using Continua.Shared.Extensions;

namespace Continua.Powershell.Build.Cmdlets.Configurations
{
    /// <summary>
    /// The cmdlet has a single parameter set, so -Doc is always required and -LogPath is optional.
    /// </summary>
    [Cmdlet(VerbsData.Import, "FBSProjects")]
    public sealed class ImportFBSProjects : ThreeServiceCmdlet<IConfigurationService, IProjectService, IRepositoryService>, IDisposable
    {
        /// <summary>
        /// Every configuration this cmdlet creates gets this version format; the
        /// $Build.BuildNumber$ token is stored exactly as written.
        /// </summary>
        private const string versionFormat = "1.0.0.$Build.BuildNumber$";
        /// <summary>
        /// Passed to FBSCommon.GetTriggerAndRepoProperties for each trigger read from the document.
        /// </summary>
        private const string defaultPassword = "temp123";

        /// <summary>
        /// Opened at the start of ExecuteService and closed in its finally block; the Import*
        /// helpers all write to it and assume it is open.
        /// </summary>
        private StreamWriter log;

        /// <summary>
        /// Used when -LogPath is not given.
        /// </summary>
        private string _logPath = "C:/ProgramData/RentaRel/FBServer7/ImportLog.txt";

        public override string CmdletName
        {
            get
            {
                return "Import-FBSProjects";
            }
        }

        /// <summary>
        /// The XPath queries below select /ArrayOfProjectDef/ProjectDef, so the document is
        /// expected to have that root and those children.
        /// </summary>
        [Parameter(Mandatory = true), ValidateNotNullOrEmpty()]
        public XPathDocument Doc { get; set; }

        /// <summary>
        /// When -LogPath is omitted, the getter returns the default already held in _logPath.
        /// </summary>
        [Parameter, ValidateNotNullOrEmpty()]
        public string LogPath
        {
            get
            {
                return _logPath;
            }
            set
            {
                _logPath = value;
            }
        }

        protected override void ExecuteService(IConfigurationService configService, IProjectService projectService, IRepositoryService repoService)
        {
            try
            {
                // A missing file is created new; an existing file is appended to, so earlier runs
                // stay in the log.
                if (!File.Exists(LogPath))
                {
                    log = new StreamWriter(LogPath);
                }
                else
                {
                    log = File.AppendText(LogPath);
                }

                // Start and end timestamps bracket each run; the end line is written only when the
                // loop finishes without an exception.
                log.WriteLine(string.Format("Import Start: {0}", DateTime.Now));

                XPathNodeIterator projects = FBSCommon.GetXmlIterator(Doc, "/ArrayOfProjectDef/ProjectDef");
                while (projects.MoveNext())
                {
                    // Each step of a node depends on the previous step's result, so a failure
                    // skips only the rest of that node.
                    var project = ImportProject(projectService, projects.Current);

                    if (project != null)
                    {
                        var config = ImportConfiguration(configService, projects.Current, project);
                        if (config != null)
                        {
                            ImportRepositoriesAndTriggers(repoService, configService, projects.Current, config);
                            ImportVariables(configService, projects.Current, config);
                        }
                    }
                }
                log.WriteLine(string.Format("Import End: {0}", DateTime.Now));
            }
            catch (Exception ex)
            {
                // An exception escaping the loop stops all remaining nodes and is reported as a
                // non-terminating PowerShell error; nothing already created is undone here.
                ErrorRecord r = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(r);
            }
            finally
            {
                if (log != null)
                {
                    // Runs after both success and error, so the file handle is released either
                    // way.
                    log.Close();
                }
            }
        }

        /// <summary>
        /// Create a new Project from a project necessary for import to CIB. If the project already exists, the existing Project will be returned instead.
        /// </summary>
        private ProjectDTO ImportProject(IProjectService service, XPathNavigator curr)
        {
            try
            {
                string projectName = FBSCommon.GetProjectName(curr);
                string slug = projectName.Slugify();
                // SelectSingleNode returns null when there is no Description element, so .Value
                // throws and the outer catch handles it.
                string description = curr.SelectSingleNode("Description").Value;

                try
                {
                    return ProjectCommon.CreateOrGetProject(service, projectName, slug, description, log);
                }
                catch
                {
                    // If the named project cannot be created or fetched, the node falls back to a
                    // project called "Main Project", so its configuration is still imported. Only
                    // if this call also throws does the outer catch return null.
                    return ProjectCommon.CreateOrGetProject(service, "Main Project", "MainProject", "Default Project", log);
                }
            }
            catch (Exception ex)
            {
                ErrorRecord r = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                // Reported as a PowerShell error rather than logged; the null return makes
                // ExecuteService skip the rest of this node.
                WriteError(r);
                return null;
            }
        }

        /// <summary>
        /// Create a new Configuration from a project necessary for import to CIB. If the configuration already exists within the project, the existing configuration will be returned instead.
        /// </summary>
        private ConfigurationDTO ImportConfiguration(IConfigurationService service, XPathNavigator curr, ProjectDTO project)
        {
            try
            {
                // A missing Name or Description throws here, before config exists, so the outer
                // catch logs the failure without a name.
                var config = new ConfigurationDTO(curr.SelectSingleNode("Name").Value, curr.SelectSingleNode("Description").Value);
                config.Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug);
                // All imported configurations get the fixed version format and are enabled.
                config.VersionFormat = versionFormat;
                config.Enabled = true;

                try
                {
                    // Retrieve the configuration if it already exists, otherwise create a new configuration from the xml.
                    var existingConfig = service.GetConfigurations().FirstOrDefault(x => x.Name == config.Name && x.Project.Id == project.Id);

                    // The lookup matches on both name and project id, so a configuration with the
                    // same name in another project does not count. An existing match is returned,
                    // so repositories and variables are still applied to it.
                    if (existingConfig != null)
                    {
                        log.WriteLine(string.Format("Unable to create configuration '{0}' as this configuration already exists.", config.Name));
                        return existingConfig;
                    }

                    // Create the configuration
                    config = service.AddConfiguration(config);
                    log.WriteLine(string.Format("Created configuration '{0}'.", config.Name));
                    return config;
                }
                catch (Exception ex)
                {
                    // Failures are only logged, not reported to PowerShell; the null return skips
                    // this node's repositories and variables.
                    log.WriteLine(string.Format("Unable to create configuration '{0}'. The following error occurred: {1}", config.Name, ex));
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.WriteLine(string.Format("Unable to create configuration. The following error occurred: {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// Imports projects' triggers and repositories. If a project already has the repository needed for the current project, use the existing repository instead.
        /// </summary>
        private void ImportRepositoriesAndTriggers(IRepositoryService repoService, IConfigurationService configService, XPathNavigator curr, ConfigurationDTO config)
        {
            // The node's outer XML is reparsed into a separate document, so the absolute path
            // /ProjectDef/Triggers selects only this ProjectDef's triggers, not every trigger in
            // Doc.
            XPathNodeIterator triggers = FBSCommon.GetXmlIterator(new XPathDocument(new StringReader(curr.OuterXml)), "/ProjectDef/Triggers/TriggerDef");
            while (triggers.MoveNext())
            {
                // Gets the trigger properties, also get repo properties if the trigger supports it.
                var props = FBSCommon.GetTriggerAndRepoProperties(triggers.Current, defaultPassword);
                // Null results and results that are not a PlugInDTO are passed over, so only
                // triggers that carry repository settings change anything.
                if (props != null)
                {
                    if (props is PlugInDTO)
                    {
                        // Triggers with Repositories

                        // Setup repo and import
                        var repo = ImportRepository(repoService, triggers.Current, (PlugInDTO)props);

                        // Make sure repo was created successfully, and that project doesn't already use the current repo
                        if (repo != null && config.Repositories.FirstOrDefault(x => x.Id == repo.Id) == null)
                        {
                            config.Repositories.Add(new EntityDTO(repo.Id, repo.Name));
                        }
                    }
                }
            }

            // Sends the whole list, including repositories the configuration already had, in one
            // call after all triggers are processed. The call is made even when no trigger added
            // anything.
            configService.AssignRepositoriesToConfig(config.Id, config.Repositories);
        }

        /// <summary>
        /// Creates a new repository for the purpose of importing projects. If the repository already exists, the existing one is returned.
        /// </summary>
        private RepositoryDTO ImportRepository(IRepositoryService service, XPathNavigator curr, PlugInDTO plugin)
        {
            // Created before the try so the catch can still log repo.Name, which is null if
            // reading Name failed.
            var repo = new RepositoryDTO();
            try
            {
                // Spaces are removed from the trigger name, so a trigger named "Main Repo" maps to
                // a repository named "MainRepo". The existing-repository check compares this
                // stripped name.
                repo.Name = curr.SelectSingleNode("Name").Value.Replace(" ", string.Empty);
                repo.Description = curr.SelectSingleNode("Description").Value;
                repo.PlugIn = plugin;

                // Only active repositories are searched, so an inactive repository with the same
                // name is not treated as existing.
                RepositoryFetchOptions options = new RepositoryFetchOptions()
                {
                    Type = RepositoryFetchOptions.FetchType.OnlyActive
                };

                var repos = service.GetRepositories(options, false);
                if (repos.FirstOrDefault(x => x.Name == repo.Name) != null)
                {
                    log.WriteLine(string.Format("Unable to create new source repository '{0}' as this repository already exists.", repo.Name));
                    return repos.FirstOrDefault(x => x.Name == repo.Name);
                }

                // The DTO returned by the service replaces the local one, so both the log line and
                // the caller see what the service stored.
                repo = service.AddRepository(repo);
                log.WriteLine(string.Format("Created new source repository '{0}' of repository type '{1}'", repo.Name, repo.PlugIn.Name));
                return repo;
            }
            catch (Exception ex)
            {
                log.WriteLine(string.Format("Unable to create new source repository '{0}'. The following error occurred: {1}", repo.Name, ex));
                // Errors are logged and null is returned; the caller then leaves this trigger's
                // repository off the configuration.
                return null;
            }
        }

        /// <summary>
        /// Imports all variables defined in the Project Definition
        /// </summary>
        private void ImportVariables(IConfigurationService service, XPathNavigator curr, ConfigurationDTO config)
        {
            if (config != null)
            {
                // Variables
                var iter = FBSCommon.GetXmlIterator(new XPathDocument(new StringReader(curr.OuterXml)), "/ProjectDef/VariablesToSet/VariableDef");
                // Variables are read from a reparsed copy of the node, as the triggers are. Each
                // VariableDef is imported on its own, so one failing variable does not stop the
                // rest.
                while (iter.MoveNext())
                {
                    ImportVariable(service, iter.Current, config);
                }
            }
        }

        /// <summary>
        /// Creates a new configuration variable for the purpose of import
        /// </summary>
        private void ImportVariable(IConfigurationService service, XPathNavigator curr, ConfigurationDTO config)
        {
            // Created before the try so the catch can tell whether Name was read before the
            // failure and pick the matching log message.
            var configVar = new ConfigurationVariableDTO();
            try
            {
                configVar.Name = curr.SelectSingleNode("Name").Value;
                configVar.Value = curr.SelectSingleNode("Value").Value;
                // Variables default to the Text element type; a prompt type is set only when the
                // definition has both Prompt and Prompt/PromptType.
                configVar.ElementType = Continua.Common.Expressions.ElementType.Text;

                if (curr.SelectSingleNode("Prompt") != null && curr.SelectSingleNode("Prompt").SelectSingleNode("PromptType") != null)
                {
                    configVar = GetVariablePromptType(curr, configVar);
                }

                VariableCommon.CreateConfigVariable(service, configVar, config, log, null);
            }
            catch (Exception ex)
            {
                if (configVar.Name != null)
                {
                    log.WriteLine(string.Format("Unable to create Variable '{0}' for configuration '{1}'. The following error occurred: {2}", configVar.Name, config.Name, ex));
                }
                else
                {
                    log.WriteLine(string.Format("Unable to create Variable for configuration '{0}'. The following error occurred: {1}", config.Name, ex));
                }
            }
        }

        /// <summary>
        /// Sets the prompt type of a configuration variable from the prompt defined in the Variable Definition
        /// </summary>
        private static ConfigurationVariableDTO GetVariablePromptType(XPathNavigator curr, ConfigurationVariableDTO configVar)
        {
            // Matching on the PromptType text is case-sensitive; an unrecognised value returns the
            // variable with PromptType left as it was.
            switch (curr.SelectSingleNode("Prompt").SelectSingleNode("PromptType").Value)
            {
                case "Password":
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.Password;
                    return configVar;

                case "Text":
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.Text;
                    return configVar;

                case "Memo":
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.Memo;
                    return configVar;

                case "DropDownList":
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.NameValue;
                    // The Values text is split on '\n', so "Debug\nRelease" gives the labels
                    // "Debug" and "Release". A missing Values element throws, and ImportVariable
                    // logs the error.
                    configVar.OptionListLabels = curr.SelectSingleNode("Prompt").SelectSingleNode("Values").Value.Split('\n');
                    return configVar;

                case "CheckBox":
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.Boolean;
                    return configVar;

                case "CheckBoxList":
                    configVar.PromptType = Continua.API.PlugIns.PlugInPropertyType.MultipleChoice;
                    configVar.OptionListLabels = curr.SelectSingleNode("Prompt").SelectSingleNode("Values").Value.Split('\n');
                    return configVar;

                default:
                    return configVar;
            }
        }

        public void Dispose()
        {
            if (log != null)
            {
                // ExecuteService normally closes the writer already; disposing a StreamWriter that
                // is already closed has no further effect.
                log.Dispose();
            }
        }
    }
}
