/*
 * Imports every job folder found under the Jenkins jobs directory. For each folder it loads
 * config.xml into the inherited XmlDoc and creates or fetches a project and a configuration. It
 * then imports, from that same document and in this order, parameters as variables, repositories,
 * build actions and triggers. The per-part importers are created once in the constructor and
 * reused for every job. Progress and notes go to the HTML report and the log, and a job whose
 * config cannot be loaded is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Import;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Alphaleonis.Win32.Filesystem;
using Continua.Variables.Common.DataTransferObjects;

namespace ImportJenkins
{
    class ImportProjects : JenkinsImport
    {
        /// <summary>
        /// Version format given to every configuration this class creates, with a fixed 1.0.0
        /// prefix.
        /// </summary>
        private const string VERSIONFORMAT = "1.0.0.$Build.BuildNumber$";
        
        private readonly ConfigHelper _configHelper;
        private readonly ProjectHelper _projHelper;
        private readonly ImportRepositories _importRepositories;
        private readonly ImportActions _importActions;
        private readonly ImportTriggers _importTriggers;

        /// <summary>
        /// These three fields are set by Import before any job is processed; the per-job methods
        /// read them from here.
        /// </summary>
        private string _jenkinsFolder = "";
        private string _jenkinsJobFolder = "";
        private string _defaultPassword = "";

        public ImportProjects(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
        {
            _projHelper = new ProjectHelper(conn, logPath, htmlPath);
            _configHelper = new ConfigHelper(conn, logPath, htmlPath);
            _importRepositories = new ImportRepositories(conn, logPath, htmlPath);
            _importActions = new ImportActions(conn, logPath, htmlPath);
            _importTriggers = new ImportTriggers(conn, logPath, htmlPath);
        }



        public void Import(string jenkinsFolder, string defaultPassword)
        {
            //Get Jenkins Projects  
            try
            {
                HtmlWriter.WriteLine(@"<h1 class=""beginImport"">Begin Jenkins Import - {0}</h1>", DateTime.Now);
                Log.WriteLine("Project Import Start: {0}", DateTime.Now);
                HtmlWriter.WriteLine(@"<h2>Any password property that is imported into Continua will be set to '{0}'. This includes password properties on repositories, users and build actions. These passwords will need to be configured before they can used.</h2>", defaultPassword);
                HtmlWriter.WriteLine(@"<h2>Note that Continua only supports the import of Jenkins' 'free-style software' projects. Maven projects, multi-configuration projects and external jobs will need to be created in Continua manually.</h2>");

                _jenkinsFolder = jenkinsFolder;
                // A slash is added when missing before "jobs/" is appended. Example: "C:/Jenkins"
                // and "C:/Jenkins/" both give "C:/Jenkins/jobs/". An empty folder makes Last
                // throw, which ends up in the catch below.
                _jenkinsJobFolder = string.Format("{0}jobs/", jenkinsFolder.Last() == '/' ? jenkinsFolder : string.Format("{0}/", jenkinsFolder));
                _defaultPassword = defaultPassword;
                var projects = GetProjectFolderNames(_jenkinsJobFolder);

                // Null means listing the folder failed; the reason was already logged.
                if (projects == null)
                {
                    Log.WriteLine("Unable to access Jenkins' projects. Please check the specified folder '{0}' exists.", _jenkinsFolder);
                    return;
                }

                foreach (var project in projects)
                {
                    // The returned value is not used, and one failing job does not stop the loop
                    // unless it throws.
                    ImportProject(project);
                }

                Log.WriteLine("Project Import End: {0}", DateTime.Now);
                HtmlWriter.WriteLine(@"<h1>End Jenkins Import</h1>");
            }
            catch (Exception e)
            {
                Log.WriteLine("The following error occurred importing Jenkins to Continua: {0}", e.Message);
            }
        }

        private ProjectDTO ImportProject(string projectName)
        {
            // A missing or unreadable config.xml skips the job. LoadXml has already logged why.
            if (!LoadXml(string.Format("{0}{1}/", _jenkinsJobFolder, projectName), "config.xml"))
                return null;

            // Only documents whose root element is project match this path, so jobs with any other
            // root element produce no project.
            var iterator = Common.GetXmlIterator(XmlDoc, "/project");
            ImportProjectFromIterator(iterator, projectName);

            return null;
        }
        /// <summary>
        /// Each match of the project iterator becomes one project with its configuration and
        /// imported parts.
        /// </summary>
        private void ImportProjectFromIterator(XPathNodeIterator projIterator, string projectName)
        {
            //Get the next project iterator and create config for it.
            while (projIterator.MoveNext())
            {
                //Create Projecy
                var projDescription = projIterator.Current.SelectSingleNode("description").Value;
                var proj = _projHelper.CreateOrGetProject(projectName, projDescription);
                // A project that could not be created has its error logged, and the job is skipped.
                if (proj == null)
                    continue;

                var isEnabled = true;
                // Only the exact text "true" marks the job as disabled; any other value keeps the
                // configuration enabled.
                if (projIterator.Current.SelectSingleNode("disabled").Value == "true")
                    isEnabled = false;

                var config = _configHelper.InitialiseConfiguration(proj.Name, proj.Description, VERSIONFORMAT, new SecurableEntityDTO(proj.Id, proj.Name, proj.Slug), isEnabled);
                // The instance returned by the create call replaces the local one, and later steps
                // attach to the returned instance.
                config = _configHelper.CreateConfiguration(config);
                ImportVariables(config);

                // A null result is treated as an empty list, so both the loop and the trigger
                // import always receive a list.
                var repos = _importRepositories.ImportRepositoriesFromXml(XmlDoc, config) ?? new List<RepositoryDTO>();
                foreach (var repo in repos)
                {
                    if (repo != null)
                    {
                        // A repository already on the config, matched by Id, is skipped. Each new
                        // one is added, and the whole list so far is sent to the service again.
                        if(config.Repositories.FirstOrDefault(x => x.Id == repo.Id) == null)
                        {
                            config.Repositories.Add(new EntityDTO(repo.Id, repo.Name));
                            With<IConfigurationService>(x => x.AssignRepositoriesToConfig(config.Id, config.Repositories));
                        }
                    }
                }

                // Actions are imported before triggers, and the triggers receive the same
                // repository list that was just assigned.
                _importActions.ImportActionsFromXml(XmlDoc, config);
                _importTriggers.ImportTriggersFromXml(XmlDoc, config, repos);
            }
        }

        private void ImportVariables(ConfigurationDTO config)
        {
            // Each child of parameterDefinitions is one Jenkins parameter, and it is converted to
            // a variable on this configuration.
            var iterator = Common.GetXmlIterator(XmlDoc, "/project/properties/hudson.model.ParametersDefinitionProperty/parameterDefinitions");
            
            //Parse document to extract variables
            while (iterator.MoveNext())
            {
                var children = iterator.Current.SelectChildren(XPathNodeType.All);
                while (children.MoveNext())
                {
                    var variable = GetConfigVar(children.Current);
                    // Null marks a parameter type that cannot be imported, and no variable is
                    // created for it.
                    if (variable != null)
                    {
                        variable = _configHelper.CreateConfigVariable(variable, config);
                        if(variable != null)
                            HtmlWriter.WriteLine(@"<h2>{0} - Variable Created</h2>", variable.Name);
                    }
                }
            }
        }
        /// <summary>
        /// Maps one parameter definition to a variable, choosing its element and prompt types from
        /// the XML element name, or returns null for types that cannot be imported.
        /// </summary>
        private ConfigurationVariableDTO GetConfigVar(XPathNavigator xml)
        {
            var variable = new ConfigurationVariableDTO();
            variable.Name = xml.SelectSingleNode("name").Value;
            variable.Description = xml.SelectSingleNode("description").Value;
            
            // All variables need a defined value. If none exist use empty
            variable.Value = "";
            if (xml.SelectSingleNode("defaultValue") != null)
                variable.Value = xml.SelectSingleNode("defaultValue").Value;

            switch (xml.Name)
            {
                case "hudson.model.BooleanParameterDefinition":
                    variable.ElementType = ElementType.Boolean;
                    variable.PromptType = PlugInPropertyType.Boolean;
                    break;
                case "hudson.model.ChoiceParameterDefinition":
                    variable.ElementType = ElementType.Text;
                    variable.PromptType = PlugInPropertyType.NameValue;

                    // Each child of choices/a becomes one option. Example: options x and y build
                    // "x\ny\n", which is trimmed to "x\ny" and split into two labels. With no
                    // options the result is one empty label.
                    var choices = xml.SelectSingleNode("choices").SelectSingleNode("a").SelectChildren(XPathNodeType.All);
                    var valueOptions = "";
                    while (choices.MoveNext())
                    {
                        valueOptions += string.Format("{0}\n", choices.Current.Value);
                    }
                    // The trailing newline is removed, so "x\n" splits into the one choice "x".
                    if (valueOptions.Length > 0)
                        valueOptions = valueOptions.Remove(valueOptions.Length - 1);

                    variable.OptionListLabels = valueOptions.Split('\n');
                    break;
                case "hudson.model.FileParameterDefinition":
                    // File and Run parameters are logged and skipped. Element names not listed
                    // here are skipped without a log entry.
                    Log.WriteLine("Unable to Import File Variables into Continua");
                    return null;
                   
                case "hudson.model.PasswordParameterDefinition":
                    variable.ElementType = ElementType.Text;
                    variable.PromptType = PlugInPropertyType.Password;
                    // The imported value of a password parameter is always the default password,
                    // even when the job defines a default value.
                    variable.Value = _defaultPassword;
                    break;
                case "hudson.model.RunParameterDefinition":
                    Log.WriteLine("Unable to Import Run Variables into Continua");
                    return null;
                case "hudson.model.StringParameterDefinition":
                    variable.ElementType = ElementType.Text;
                    variable.PromptType = PlugInPropertyType.Text;
                    break;
                case "hudson.model.TextParameterDefinition":
                    variable.ElementType = ElementType.Text;
                    variable.PromptType = PlugInPropertyType.Text;
                    break;
                default:
                    return null;
            }

            return variable;
        }

        #region Utility Functions

        /// <summary>
        /// Lists the names of the direct subfolders, and each one is treated as a job name. Any
        /// failure is logged and gives null, which Import reports as an inaccessible folder.
        /// </summary>
        private List<string> GetProjectFolderNames(string jenkinsJobFolder)
        {
            try
            {
                var directory = new DirectoryInfo(jenkinsJobFolder);
                var folders = directory.GetDirectories().ToList();
                var projects = new List<string>();

                foreach (var folder in folders)
                {
                    projects.Add(folder.Name);
                }

                return projects;
            }
            catch (Exception e)
            {
                Log.WriteLine("The following error occurred while accessing the jenkins project folder: {0}", e.Message);
                return null;
            }
        }
        #endregion

    }
}
