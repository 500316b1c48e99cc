/*
 * Imports FinalBuilder Server project definitions from an XML export into Continua CI. Import
 * loads the existing repositories, then walks each ProjectDef in turn. For each one it gets or
 * creates a Continua project and creates a configuration under it. It then adds repositories and
 * triggers from the TriggerDef nodes, then the variables, and, when a ProjectFile is set, a stage
 * holding a FinalBuilder action. Triggers that point at another FBS project cannot be saved until
 * all configurations exist, so they are kept in a shared list and saved after the loop. The _repos
 * cache is shared across projects so that repeated repository definitions resolve to one Continua
 * repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Continua.Common.Services.DataTransferObjects;
using Continua.Import;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;

namespace ImportFBS {
    class ImportFBServerProjects : FBSImport {
        /// <summary>
        /// Version format passed to InitialiseConfiguration for every configuration this class
        /// creates; the $Build.BuildNumber$ token is kept literally in the string.
        /// </summary>
        private const string VERSIONFORMAT = "1.0.0.$Build.BuildNumber$";
        /// <summary>
        /// Triggers carrying an FBSProjectID property, tagged by ImportTrigger with the id of the
        /// configuration that owns them. The list is reset at the start of each project loop and
        /// drained by SaveDelayedTriggers once every configuration exists.
        /// </summary>
        private List<TriggerDTO> _triggersDelayedImport = null;
        /// <summary>
        /// Set by Import before any repository is built, because ImportRepositoriesAndTriggers
        /// passes it to each repository wrapper.
        /// </summary>
        private string _defaultPassword = null;
        private readonly ProjectHelper _projHelper = null;
        private readonly ConfigHelper _configHelper = null;
        private readonly RepositoryHelper _repoHelper = null;
        /// <summary>
        /// All Continua repositories, loaded once per Import and appended to by ImportRepository
        /// after each save. Because of this, a repository defined by triggers in several projects
        /// is matched to the saved one rather than created again.
        /// </summary>
        private List<RepositoryDTO> _repos = null;
       
        /// <summary>
        /// importFile names the export file that base.Import reads into XmlDoc; the three helpers
        /// share the connection and the log and HTML paths.
        /// </summary>
        public ImportFBServerProjects(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath) {
            importFile = "FBServerProjects.xml";
            _projHelper = new ProjectHelper(conn, logPath, htmlPath);
            _configHelper = new ConfigHelper(conn, logPath, htmlPath);
            _repoHelper = new RepositoryHelper(conn, logPath, htmlPath);
        }

        /// <summary>
        /// Stops quietly if base.Import returns false or XmlDoc is null. Any exception is caught
        /// here and logged by message only, so a failure inside the loop abandons the remaining
        /// projects and the delayed trigger save.
        /// </summary>
        public void Import(string fbsProjectFolder, string defaultPassword) {
            try {
                if(!base.Import(fbsProjectFolder)) return;
                
                _defaultPassword = defaultPassword;
                // FetchType.All loads every repository, so GetMatch in ImportRepository can
                // compare new definitions against the full set.
                var fetchOptions = new RepositoryFetchOptions(){ Type = RepositoryFetchOptions.FetchType.All};

                With<IRepositoryService>(x => _repos = x.GetRepositories(fetchOptions, false).ToList());

                if (XmlDoc == null) return;

                HtmlWriter.WriteLine("<h1 class=\"beginImport\">Begin FinalBuilder Server Import - {0}</h1>", DateTime.Now);
                HtmlWriter.WriteLine("<h2>Any password property that is imported into Continua will be set to '{0}'. This includes password properties on repositories, users and build actions. These passwords will need to be configured before they can used.</h2>", defaultPassword);
                Log.WriteLine("Project Import Start: {0}", DateTime.Now);

                var projects = Common.GetXmlIterator(XmlDoc, "/ArrayOfProjectDef/ProjectDef");
                // A fresh list per call keeps triggers from an earlier Import from being saved
                // twice.
                _triggersDelayedImport = new List<TriggerDTO>();
                while(projects.MoveNext()){
                    var project = projects.Current;
                    var continuaProject = ImportProject(project);
                    if(continuaProject != null) {
                        // A null project or configuration skips everything else for this
                        // ProjectDef; the step helpers return null after logging their own errors.
                        var config = ImportConfiguration(project, continuaProject);
                        if(config != null) {
                            ImportRepositoriesAndTriggers(project, config);
                            ImportVariables(project, config);

                            // The action is only created when ProjectFile is present and
                            // non-empty. The configuration is first fetched again by Id so that
                            // CreateFinalBuilderAction reads the stored configuration, including
                            // variables saved by ImportVariables.
                            if(project.SelectSingleNode("ProjectFile") != null && !string.IsNullOrEmpty(project.SelectSingleNode("ProjectFile").Value)){
                                With<IConfigurationService>(x => config = x.GetConfigurationById(config.Id, false, false, false));
                                config = ImportActions(config);
                            }
                        }
                    }
                }
                // Runs after the loop because a trigger may target a project that appears later in
                // the export, whose configuration would not exist yet.
                SaveDelayedTriggers(_triggersDelayedImport, XmlDoc);
                Log.WriteLine("Project Import End: {0}", DateTime.Now);
            } catch (Exception ex) {
                Log.WriteLine("The following error occurred importing data from FBS to Continua CI: '{0}'", ex.Message);
            }
        }

        /// <summary>
        /// PollingInterval must be present. Otherwise SelectSingleNode returns null, and the
        /// exception from reading Value reaches Import's handler.
        /// </summary>
        private void ImportRepositoriesAndTriggers(XPathNavigator xml, ConfigurationDTO config){
            var defaultPollingInterval = xml.SelectSingleNode("PollingInterval").Value;

            // The ProjectDef is parsed again as its own document so the absolute path
            // /ProjectDef/Triggers resolves within this project instead of the whole export.
            using(var triggersReader = new StringReader(xml.OuterXml)){
                var doc = new XPathDocument(triggersReader);
                var triggers = Common.GetXmlIterator(doc, "/ProjectDef/Triggers/TriggerDef");

                while(triggers.MoveNext()){
                    var trigger = triggers.Current;
                    var repo = ImportRepository(trigger, _defaultPassword, defaultPollingInterval);
                    // A repository used by several triggers is added to the configuration once,
                    // compared by Id.
                    if(repo != null && !config.Repositories.Any(x => x.Id == repo.Id)){ config.Repositories.Add(new EntityDTO(repo.Id, repo.Name)); }

                    var currentTrigger = ImportTrigger(trigger, config, repo);
                    // Only triggers that ImportTrigger tagged with ParentConfigId are deferred;
                    // these are the unsaved ones that referenced another FBS project.
                    if(currentTrigger != null && currentTrigger.PlugIn.Properties.Any(x => x.Name == "ParentConfigId")) _triggersDelayedImport.Add(currentTrigger);
                }
            }
            // Repositories are assigned in one call after all triggers, sending the full
            // accumulated list.
            With<IConfigurationService>(x => x.AssignRepositoriesToConfig(config.Id, config.Repositories));
        }

        /// <summary>
        /// Serialises a FinalBuilder action and asks ConfigHelper to create a stage containing it.
        /// The user guidance is written only when a stage comes back. Errors are logged, and the
        /// configuration passed in is returned either way.
        /// </summary>
        private ConfigurationDTO ImportActions(ConfigurationDTO config) {
            try{
                if(config != null){
                    var action = CreateFinalBuilderAction(config);
                    var serializedAction = Continua.Stepping.Common.ActionSerializer.Serialize(action);
                    var createdStage = _configHelper.CreateStage(config, serializedAction);
                    if(createdStage != null) HtmlWriter.WriteLine(@"
                            <h2>FinalBuilder Action Created</h2>
                            <p>A FinalBuilder action has been created in Continua. Please check the following to correctly configure this action to your FinalBuilder install instance.
                                <ul>
                                    <li>The Project File property of the FinalBuilder action needs to be updated. In Continua, it is advisable that your FinalBuilder project exists in a source control system which has been added to Continua as a repository.
                                    <br />It is recommended that your FinalBuilder project is accessed this way as it guarantees that Continua always has the latest version of your FinalBuilder project.
                                    <br />Once the project has been added to a repository it can be accessed using the following syntax: '$Source.MyRepository$\build\myFBproject.fbz7'. For more information on linking source files to builds, please see the Continua Wiki.
                                    </li>
                                    <li>By default, Continua has created your FinalBuilder action to use FinalBuilder 7 with the 'FinalBuilder.7' property collector. 
                                        If you are using an older version of FinalBuilder then you will need to update the Using field on the FinalBuilder action itself.
                                        Also, if you have installed FinalBuilder in a non-standard location then the default FinalBuilder property collector may not be able to find your FinalBuilder install. 
                                        If this is the case then you will need to create a new property collector that points to your FinalBuilder instance.
                                        Property Collectors can be created in the Property Collector section under Administration.
                                    </li>
                                </ul>
                            </p>
                        ");
                }
            } catch(Exception ex){
                Log.WriteLine("The following error occurred importing build actions into Continua: {0}", ex.Message);
            }
            return config;
        }

        /// <summary>
        /// Each configuration variable is passed through to the action as
        /// Name=%Configuration.Name%; for example, a variable Version becomes
        /// "Version=%Configuration.Version%". The action uses the FinalBuilder.7 property
        /// namespace.
        /// </summary>
        private static FinalBuilderAction CreateFinalBuilderAction(ConfigurationDTO config) {
            var collectedConfigVars = new List<string>();

            foreach(var variable in config.Variables){ collectedConfigVars.Add(string.Format("{0}=%Configuration.{0}%", variable.Name)); }
            return new FinalBuilderAction(){Name = "FinalBuilder [${ProjectFile}]", ProjectFile = "Point this action to your FB project which should be located in a source control repository.", PropertyNamespace = "FinalBuilder.7", Variables = collectedConfigVars.ToArray()};
        }

        /// <summary>
        /// If CreateOrGetProject throws for the derived name, the configuration goes under a
        /// fallback "Main Project" instead. If that also throws, or Description is missing, the
        /// error is logged and null is returned, which skips this ProjectDef.
        /// </summary>
        private ProjectDTO ImportProject(XPathNavigator xml) {
            try{
                var projectName = GetProjectName(xml);
                var description = xml.SelectSingleNode("Description").Value;
                ProjectDTO proj = null;
                try { proj = _projHelper.CreateOrGetProject(projectName, description); } catch { proj = _projHelper.CreateOrGetProject("Main Project", "Default Project");}
                return proj;
            } catch(Exception ex){
                Log.WriteLine("The following error occurred importing project data from FBS to Continua CI: '{0}'", ex.Message);
                return null;
            }
        }
        
        /// <summary>
        /// Group wins over Name, so FBS projects sharing a group land in one Continua project. For
        /// example, Group "Tools" with Name "Installer" gives "Tools", and an empty Group gives
        /// "Installer". Both nodes must exist, or reading Value throws.
        /// </summary>
        private static string GetProjectName(XPathNavigator projectNode)
        {
            var projectGroup = projectNode.SelectSingleNode("Group").Value;
            var name = projectNode.SelectSingleNode("Name").Value;
            if (string.IsNullOrEmpty(projectGroup)) return name;
            return projectGroup;
        }

        /// <summary>
        /// The configuration is named after the FBS project's Name, not its Group, and created
        /// under the given project. A null from InitialiseConfiguration is returned as-is without
        /// calling CreateConfiguration.
        /// </summary>
        private ConfigurationDTO ImportConfiguration(XPathNavigator xml, ProjectDTO project) {
            try {
                var name = xml.SelectSingleNode("Name").Value;
                var description = xml.SelectSingleNode("Description").Value;
                var config = _configHelper.InitialiseConfiguration(name, description, VERSIONFORMAT, new SecurableEntityDTO(project.Id, project.Name, project.Slug), true);

                if (config != null) config = _configHelper.CreateConfiguration(config);

                return config;
            } catch(Exception ex){
                Log.WriteLine("Unable to create configuration. The following error occurred: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a repository wrapper from the trigger, normalises its name, and returns a cached
        /// repository if one matches. Only when nothing matches does it save a new one and write
        /// any setup instructions. A null result means the trigger type has no supported
        /// repository, or the save returned nothing.
        /// </summary>
        private RepositoryDTO ImportRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval) {
            var repo = CreateRepository(xml, defaultPassword, fbsDefaultPollingInterval);

            if(repo == null) return null;

            // ensure valid alphanumeric name with dashes
            var validName = Common.EnsureValidAlphanumericPlusDash(repo.Name);

            if(validName != repo.Name)
            {
                Log.WriteLine("Repository with name '{0}' was renamed to '{1}' to fit required name format.", repo.Name, validName);
            }

            repo.Name = validName;

            // Get Repository if it already exists & exit
            var existingRepo = repo.GetMatch(_repos);
            // A matched repository is reused as-is, so its setup instructions are not written
            // again.
            if(existingRepo != null) return existingRepo;

            // Runs only for repositories that will be saved, against the same cache used for
            // matching.
            repo.SetNonMatchingName(_repos);

            var createdRepo = _repoHelper.SaveRepository(repo.ConvertToRepositoryDTO());

            if (createdRepo != null){
                var htmlInstructions = repo.GetHtmlInstructions();
                if(!string.IsNullOrEmpty(htmlInstructions)) HtmlWriter.WriteLine(htmlInstructions);

                // Caching the saved repository lets later triggers in this and following projects
                // match it.
                _repos.Add(createdRepo);
            }

            return createdRepo;
        }

        /// <summary>
        /// Dispatches on the trigger's xsi:type attribute to the matching repository wrapper. For
        /// each listed unsupported type, a notice is written with "Trigger" removed; for example,
        /// "VssTrigger" yields "'Vss' Trigger was not created". Time, project-completion and
        /// unknown types return null with no notice.
        /// </summary>
        private Repositories.Repository CreateRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval) {
            var currentRepoType = xml.GetAttribute("type", XSINAMESPACE);

            switch(currentRepoType){
                case "BazaarTrigger": return new Repositories.BazaarRepository(xml, defaultPassword, fbsDefaultPollingInterval);
                case "FileTrigger"  : return new Repositories.FileSystemRepository(xml, defaultPassword, fbsDefaultPollingInterval);
                case "GitTrigger"   : return new Repositories.GitRepository(xml, defaultPassword, fbsDefaultPollingInterval);
                case "MercurialTrigger"   : return new Repositories.MercurialRepository(xml, defaultPassword, fbsDefaultPollingInterval);
                case "PerforceTrigger"   : return new Repositories.PerforceRepository(xml, defaultPassword, fbsDefaultPollingInterval);
                case "SubversionTrigger"   : return new Repositories.SubversionRepository(xml, defaultPassword, fbsDefaultPollingInterval);
                case "SurroundTrigger"   : return new Repositories.SurroundSCMRepository(xml, defaultPassword, fbsDefaultPollingInterval);
                case "VsTsTrigger"  : return new Repositories.TFSRepository(xml, defaultPassword, fbsDefaultPollingInterval);
                case "VaultTrigger"  : return new Repositories.VaultRepository(xml, defaultPassword, fbsDefaultPollingInterval);

                case "ScriptBasedTrigger"  :
                case "VssTrigger"  :
                case "AccurevTrigger"  :
                case "AlienBrainTrigger"  :
                case "StarTeamTrigger"  :
                case "CVSTrigger"   :
                case "PlasticSCMTrigger" :
                    if(xml.GetAttribute("type", XSINAMESPACE) != null) HtmlWriter.WriteLine("<p>'{0}' Trigger was not created in Continua as that repository type is not supported.</p>", xml.GetAttribute("type", XSINAMESPACE).Replace("Trigger", ""));
                    return null;
                default: return null;
            }
        }

        /// <summary>
        /// Repository-backed trigger types need a saved repository, so they yield null when repo is
        /// null, for example after an unsupported or failed repository. Time and project-completion
        /// triggers are built from the XML alone. Unknown types return null.
        /// </summary>
        private static TriggerDTO CreateTrigger(XPathNavigator xml, RepositoryDTO repo = null) {
            var currentTriggerType = xml.GetAttribute("type", XSINAMESPACE);
            Trigger createdTrigger = null;

            switch(currentTriggerType){
                case "BazaarTrigger"           :
                case "FileTrigger"             :
                case "GitTrigger"              :
                case "MercurialTrigger"        :
                case "PerforceTrigger"         :
                case "SubversionTrigger"       :
                case "SurroundTrigger"         :
                case "VsTsTrigger"             :
                case "VaultTrigger"            :
                    if(repo != null) createdTrigger = new Triggers.RepositoryTrigger(xml, repo);
                    break;

                case "TimeTrigger"             : createdTrigger = new Triggers.TimeTrigger(xml); break;
                case "ProjectCompletionTrigger": createdTrigger = new Triggers.ProjectCompletionTrigger(xml); break;

                default: return null;
            }

            if(createdTrigger != null)
                return createdTrigger.ConvertToTriggerDTO();

            return null;
        }

        /// <summary>
        /// A trigger without an FBSProjectID property is saved against this configuration at once
        /// and added to it. One with that property is not saved here. Instead it gets a
        /// ParentConfigId property holding this configuration's Id, and the caller defers it until
        /// SaveDelayedTriggers can resolve the referenced project.
        /// </summary>
        private TriggerDTO ImportTrigger(XPathNavigator xml, ConfigurationDTO config, RepositoryDTO repo)
        {
            try{
                var newTrigger = CreateTrigger(xml, repo); if(newTrigger == null)    return null;

                if(newTrigger.PlugIn.Properties.FirstOrDefault(x => x.Name == "FBSProjectID") == null){
                    newTrigger = _configHelper.SaveTrigger(newTrigger, config);

                    config = Common.AddTriggerToConfiguration(newTrigger, config);

                    return newTrigger;
                } else {
                    newTrigger.PlugIn.Properties.Add(new Continua.Plugins.DTO.PlugInPropertyDTO("ParentConfigId", config.Id.ToString()));
                    return newTrigger;
                }
            } catch(Exception ex){
                // Errors are logged and null is returned, so the loop in
                // ImportRepositoriesAndTriggers continues with the next trigger.
                Log.WriteLine("The following error occurred importing trigger data into Continua CI: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Resolves each deferred trigger's FBS project reference to a Continua configuration, then
        /// saves the trigger on the configuration named by ParentConfigId. Triggers whose ProjectID
        /// or configuration cannot be found are skipped without a message. An exception on one
        /// trigger is logged and the loop moves on.
        /// </summary>
        private void SaveDelayedTriggers(List<TriggerDTO> triggers, XPathDocument doc) {
            if(triggers == null || triggers.Count == 0) return;

            HtmlWriter.WriteLine("<h2>Triggers</h2>");

            var docNav = doc.CreateNavigator();

            foreach(var trigger in triggers){
                try{
                    var currentTrigger = trigger;

                    var fBsProjectIdProperty = currentTrigger.PlugIn.Properties.FirstOrDefault(x => x.Name == "FBSProjectID");
                    // The exported ProjectID is mapped back to the project's Name, because
                    // configurations were created under that Name, cleaned as InitialiseConfiguration
                    // cleans it, and are looked up by it below.
                    var fbsProjectName = docNav.SelectSingleNode(string.Format("ArrayOfProjectDef/ProjectDef[ProjectID='{0}']/Name", fBsProjectIdProperty.Value));

                    if(fbsProjectName == null) continue;

                    // The cleaned name is cut to 128 characters before comparing. If several
                    // configurations share that name, the first one returned by GetConfigurations
                    // is used.
                    var name = Common.EnsureValidNameWithSpaces(fbsProjectName.Value).SafeSubstring(0, 128);
                    ConfigurationDTO config = null;

                    With<IConfigurationService>(x => {
                        config = x.GetConfigurations().FirstOrDefault(y => y.Name == name);
                        if(config == null) return;

                        // FBSProjectID is removed before ConfigurationID is added, so the saved
                        // trigger carries only the resolved reference.
                        currentTrigger.PlugIn.Properties.Remove(fBsProjectIdProperty);
                        currentTrigger.PlugIn.Properties.Add( new Continua.Plugins.DTO.PlugInPropertyDTO("ConfigurationID", config.Id.ToString()) );

                        var parentConfigIdProperty = currentTrigger.PlugIn.Properties.FirstOrDefault(y => y.Name == "ParentConfigId");
                        // Triggers reach this list only after ImportTrigger added ParentConfigId,
                        // so this exit covers triggers whose property is absent.
                        if(parentConfigIdProperty == null) return;

                        var parentConfigId = parentConfigIdProperty.Value;
                        var parentConfig = x.GetConfigurations().FirstOrDefault(y => y.Id.ToString() == parentConfigId);

                        currentTrigger= _configHelper.SaveTrigger(currentTrigger, parentConfig);
                    });
                } catch(Exception ex){
                    Log.WriteLine("Unable to create trigger '{0}'. The following error occurred: {1}", trigger.Name, ex.Message);
                }
            }
        }

        /// <summary>
        /// The ProjectDef is parsed again so /ProjectDef/VariablesToSet resolves within this
        /// project. The heading is written even when there are no variables, followed by a notice
        /// if none were created.
        /// </summary>
        private void ImportVariables(XPathNavigator xml, ConfigurationDTO config) {
            try{
                if(config == null) return;

                var doc = new XPathDocument(new StringReader(xml.OuterXml));
                var variables = Common.GetXmlIterator(doc, "/ProjectDef/VariablesToSet/VariableDef");

                HtmlWriter.WriteLine("<h2>Variables</h2>");
                var hasAnyVariables = false;
                while(variables.MoveNext()){
                    var variable = ImportVariable(variables.Current, config);
                    // A null result, whether from a missing Name, a failed save or an exception,
                    // does not count as a created variable.
                    if(variable != null) hasAnyVariables = true;
                }

                if(!hasAnyVariables) HtmlWriter.WriteLine("<p>No variables were created.</p>");
            } catch(Exception ex){
                Log.WriteLine("The following error occurred importing variables into Continua CI: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the Name node is missing. The name is cleaned and cut to 128
        /// characters, and any change is logged. A missing Value gives a null value. Prompt
        /// settings apply only when both Prompt and Prompt/PromptType exist, with missing Values
        /// treated as an empty string.
        /// </summary>
        private ConfigurationVariableDTO ImportVariable(XPathNavigator xml, ConfigurationDTO config) {
            var variable = new ConfigurationVariableDTO();
            
            try {
                
                var varName = xml.SelectSingleNode("Name");
                if(varName == null ) return null;
                var originalName = varName.Value;

                var validVarName = Common.EnsureValidAlphanumericPlusDash(originalName).SafeSubstring(0,128);
                if(validVarName != originalName) Log.WriteLine("Variable with name '{0}' was renamed to '{1}' to fit required name format.", originalName, validVarName);
                variable.Name = validVarName;

                var val = xml.SelectSingleNode("Value");
                variable.Value = val == null ? null : val.Value;
                variable.ElementType = Continua.Common.Expressions.ElementType.Text;

                var prompt = xml.SelectSingleNode("Prompt");

                var promptType = (prompt != null) ? prompt.SelectSingleNode("PromptType") : null;
                if(promptType != null){
                    var promptVarVals = prompt.SelectSingleNode("Values");
                    var promptVarString = (promptVarVals == null) ? "" : promptVarVals.Value;

                    // GetVariablePromptType returns the variable to keep, so the local is replaced
                    // with its result.
                    variable = ConfigHelper.GetVariablePromptType(variable, promptType.Value, promptVarString);
                }

                return _configHelper.CreateConfigVariable(variable, config);

            } catch(Exception ex){
                // Name may still be null if the exception occurred before it was assigned, so an
                // empty string is logged instead.
                var varName = variable.Name == null ? "" : variable.Name;
                Log.WriteLine("Unable to create Variable '{0}' for configuration '{1}'. The following error occurred: {2}", varName, config.Name, ex.Message);
            }

            return null;
        }
    }
}
