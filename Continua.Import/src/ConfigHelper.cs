/*
 * Creates configurations, their variables, a default build stage and triggers on the Continua
 * server, reaching the server only through the inherited With call, which runs under the
 * connection's identity. InitialiseConfiguration builds a configuration locally;
 * CreateConfiguration then saves it or hands back an existing one with the same name, and that
 * server copy, carrying its Id and Project, is what CreateConfigVariable, CreateStage and
 * SaveTrigger work on. These methods return null when they skip or fail, usually after writing a
 * log line, so callers must check the result; successes are also written to the HTML instructions
 * report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using Continua.Variables.Common.DataTransferObjects;
using Operator = Continua.Common.Expressions.Operator;

namespace Continua.Import
{
    public class ConfigHelper : ContinuaImport
    {
        public ConfigHelper(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
        {
        }

        public ConfigurationDTO CreateConfiguration(ConfigurationDTO config)
        {
            try
            {
                HtmlWriter.WriteLine("<h1>{0}</h1>", config.Name);
                ConfigurationDTO existingConfig = null;
                // All configurations are fetched and compared by exact, case-sensitive name, so
                // only one spelled and cased the same counts as existing.
                With<IConfigurationService>(x =>
                {
                    var configs = x.GetConfigurations();
                    existingConfig = configs.FirstOrDefault(y => y.Name == config.Name);
                });
                // Returning the existing configuration lets the later steps attach to it instead
                // of failing on a duplicate.
                if (existingConfig != null)
                {
                    HtmlWriter.WriteLine("<p>Attempts to create the configuration '{0}' were not successful as this configuration already exists. All imported actions, repositories and triggers for the current import configuration will be attached to this Continua configuration.</p>", config.Name);
                    Log.WriteLine("Unable to create configuration '{0}' as this configuration already exists.", config.Name);
                    return existingConfig;
                }

                // The copy returned by AddConfiguration replaces the argument; it is what the
                // Enabled check below reads and what the method returns.
                With<IConfigurationService>(x => { config = x.AddConfiguration(config); });
                HtmlWriter.WriteLine("<p>Configuration '{0}' was created successfully.</p>", config.Name);

                // Enabled is nullable, and a null value is treated the same as disabled, so the
                // report tells the user to enable it.
                if (config.Enabled == null || !config.Enabled.Value)
                {
                    HtmlWriter.WriteLine("<p>This configuration is currently disabled and will need to be enabled before builds can be run.</p>");
                }

                Log.WriteLine("Created configuration '{0}'.", config.Name);
                return config;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Unable to create configuration '{0}'. The following error occurred: {1}", config.Name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds the DTO locally with no server call. The name is cleaned by
        /// EnsureValidNameWithSpaces, which also trims it, then passed through SafeSubstring(0,
        /// 128); the rename is logged only when the result differs, e.g. "Nightly/Build" becomes
        /// "Nightly_Build".
        /// </summary>
        public ConfigurationDTO InitialiseConfiguration(string name, string description, string versionFormat, SecurableEntityDTO project, bool enabled = true)
        {
            var configurationName = Common.EnsureValidNameWithSpaces(name).SafeSubstring(0, 128);
            if (configurationName != name)
            {
                Log.WriteLine("Configuration with name '{0}' was renamed to '{1}' to fit required name format.", name, configurationName);
            }

            return new ConfigurationDTO(configurationName, description) {Enabled = enabled, VersionFormat = versionFormat, Project = project};
        }

        public ConfigurationVariableDTO CreateConfigVariable(ConfigurationVariableDTO configVar, ConfigurationDTO config)
        {
            try
            {
                // The configuration is reloaded by Id so the duplicate check runs against the
                // reloaded object rather than the caller's copy; if the reload yields null,
                // nothing is created.
                With<IConfigurationService>(x => { config = x.GetConfigurationById(config.Id, false, false, false); });

                if (config == null)
                {
                    return null;
                }

                // Names are compared ignoring case under the current culture, so an existing
                // "Version" blocks a new "VERSION".
                if (config.Variables.Any(x => x.Name.Equals(configVar.Name, StringComparison.CurrentCultureIgnoreCase)))
                {
                    Log.WriteLine("Variable '{0}' was not created for Config '{1}' as a Variable with the same name already exists", configVar.Name, config.Name);
                    return null;
                }
                // configVar is replaced by the variable the server returns, and that is what the
                // method returns.
                With<IConfigurationService>(x => { configVar = x.AddConfigurationVariable(configVar, config.Id, config.Name); });
                Log.WriteLine("Variable '{0}' was created for configuration '{1}'", configVar.Name, config.Name);
                HtmlWriter.WriteLine("<p>Variable '{0}' was created for Configuration '{1}'.</p>", configVar.Name, config.Name);

                return configVar;
            }
            catch (Exception ex)
            {
                // Either local may still be null here, for instance when configVar was passed as
                // null, so the message falls back to empty names.
                var configName = config == null ? string.Empty : config.Name;
                var variableName = configVar == null ? string.Empty : configVar.Name;
                Log.WriteLine("Variable '{0}' could not be created for configuration '{1}'. the following error occurred: {2}", variableName, configName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets the PlugInPropertyType matching a prompt type name on the passed variable and
        /// returns that same instance; the match is case-sensitive, and an unrecognised or null
        /// name returns null and leaves the variable untouched. For DropDownList and CheckBoxList
        /// each line of promptValues becomes one option label, e.g. "Debug\nRelease" gives two
        /// labels, while an empty string keeps whatever labels the variable already had.
        /// </summary>
        public static ConfigurationVariableDTO GetVariablePromptType(ConfigurationVariableDTO configVar, string promptType, string promptValues = "")
        {
            switch (promptType)
            {
                case "Password":
                    configVar.PromptType = PlugInPropertyType.Password;
                    break;
                case "Text":
                    configVar.PromptType = PlugInPropertyType.Text;
                    break;
                case "Memo":
                    configVar.PromptType = PlugInPropertyType.Memo;
                    break;
                case "DropDownList":
                    configVar.PromptType = PlugInPropertyType.NameValue;
                    if (promptValues != string.Empty) configVar.OptionListLabels = promptValues.Split('\n');
                    break;
                case "CheckBox":
                    configVar.PromptType = PlugInPropertyType.Boolean;
                    break;
                case "CheckBoxList":
                    configVar.PromptType = PlugInPropertyType.MultipleChoice;
                    if (promptValues != string.Empty) configVar.OptionListLabels = promptValues.Split('\n');
                    break;
                default:
                    return null;
            }
            return configVar;
        }

        /// <summary>
        /// Adds a default "Build" stage only when the configuration has no stages yet; if any stage
        /// exists nothing changes and null is returned, just as it is after an exception.
        /// </summary>
        public StageDefinitionDTO CreateStage(ConfigurationDTO config, string actions)
        {
            StageDefinitionDTO stage = null;

            try
            {
                // A null list is swapped for an empty one so the Count check below treats it as
                // having no stages and the new stage can be added to it.
                if (config.Stages == null)
                {
                    config.Stages = new List<StageDefinitionDTO>();
                }

                if (config.Stages.Count == 0)
                {
                    stage = new StageDefinitionDTO
                    {
                        Name = "Build",
                        AutomaticallyPromote = true
                    };

                    stage.GateConditions.Add(new ExpressionDTO { Left = "$Stage.Metrics.UnitTests.Failed$", Operator = Operator.Equal, Right = "0" });
                    stage.GateConditions.Add(new ExpressionDTO { Left = "$Stage.Metrics.UnitTests.Error$", Operator = Operator.Equal, Right = "0" });
                    stage.GateConditions.Add(new ExpressionDTO { Left = "$Stage.IsSuccessful$", Operator = Operator.Equal, Right = "True" });

                    stage.LogArtifactFiles = false;
                    stage.LogRepositoryFiles = false;
                    stage.LogWorkspaceFiles = false;
                    stage.StageOrder = 0;
                    stage.Actions = actions;

                    stage.ArtifactRules = "#Artifact rules\n" + "#---------------------------------------------------\n" + "#Register all variables as artifacts\n" +
                                          "# nunit | Output\\**.xml\n\n" + "#---------------------------------------------------\n";

                    stage.AutomaticallyPromote = true;
                    stage.WorkspaceRepositoryRules = "#Source rules\n" + "#---------------------------------------------------\n" + "#export all source to agent workspace\n" +
                                                     "$Source$ >> Source\n\n" + "#---------------------------------------------------\n";

                    stage.WorkspaceRules = "#Server to agent rules\n" + "#---------------------------------------------------\n" + "#copy output from previous stages to agent\n" + "/Output/** >> /Output\n\n" +
                                           "#---------------------------------------------------\n" + "#Agent to server rules\n" + "#---------------------------------------------------\n" +
                                           "#copy output from the agent to the server\n" + "/ < /Output**\n\n" + "#---------------------------------------------------\n";

                    // The whole stage list, which here holds only the new stage, is sent with the
                    // configuration Id, so config must be a copy saved on the server.
                    config.Stages.Add(stage);

                    With<IConfigurationService>(x => { x.UpdateStagesForConfig(config.Id, config.Stages.ToArray()); });
                    Log.WriteLine("Build Actions for Configuration '{0}' were added successfully.", config.Name);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("The following error occurred importing build actions into Continua: {0}", ex.Message);
                return null;
            }

            return stage;
        }

        /// <summary>
        /// Refuses to save when the configuration or its project is missing, when a trigger with
        /// the exact same name is already in config.Triggers as the caller holds it (it is not
        /// reloaded), or when the trigger's plug-in carries no properties; every refusal but the
        /// first writes a log line.
        /// </summary>
        public TriggerDTO SaveTrigger(TriggerDTO trigger, ConfigurationDTO config)
        {
            try
            {
                if (config == null || config.Project == null)
                {
                    return null;
                }

                if (config.Triggers.Any(x => x.Name == trigger.Name))
                {
                    Log.WriteLine("Unable to create new trigger '{0}' as this trigger already exists.", trigger.Name);
                    return null;
                }

                if (trigger.PlugIn.Properties == null || trigger.PlugIn.Properties.Count == 0)
                {
                    Log.WriteLine("Unable to create new trigger '{0}' as some properties on the trigger are unable to be transferred to Continua CI", trigger.Name);
                    return null;
                }

                // The save is addressed by project Id and configuration name rather than
                // configuration Id, and the trigger returned by the server replaces the local one
                // for the messages and the result.
                With<IConfigurationService>(x => { trigger = x.SaveTrigger(config.Project.Id, config.Name, trigger); });

                Log.WriteLine("Created new trigger '{0}' of trigger type '{1}' on the following configuration: '{2}'", trigger.Name, trigger.PlugIn.Name, config.Name);
                HtmlWriter.WriteLine("<p>A '{0}' Trigger named '{1}' was created on this configuration.</p>", trigger.PlugIn.Name, trigger.Name);
                return trigger;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Unable to create new trigger '{0}'. The following error occurred: {1}", trigger.Name, ex.Message);
                return null;
            }
        }
    }
}
