/*
 * Implements New-Trigger, which builds a trigger from a name, an optional description, a plugin
 * type and a hashtable of plugin properties, then saves it to a build configuration through the
 * configuration service. The target configuration comes from either a ConfigurationDTO or a Guid
 * parameter set, and it is reloaded by Id before saving. The pipeline receives the trigger object
 * returned by SaveTrigger, not the locally built one. Any failure becomes a non-terminating error.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Powershell.Cmdlets;
using Continua.Powershell.Build.Cmdlets;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Triggers
{
    [Cmdlet(VerbsCommon.New, "Trigger", DefaultParameterSetName = PARAMSET_CONFIGURATION)]
    public class NewTrigger : ServiceCmdlet<IConfigurationService>
    {
        #region Constants

        private const string PARAMSET_CONFIGURATION = "Configuration";
        private const string PARAMSET_CONFIGURATIONID = "ConfigurationId";

        #endregion

        #region Properties

        public override string CmdletName { get { return "New-Trigger"; } }

        #endregion

        #region Parameters

        [Parameter(Mandatory = true, ParameterSetName = PARAMSET_CONFIGURATION, HelpMessage = "The ConfigurationDTO of the configuration to add the trigger to.")]
        [ValidateNotNullOrEmpty]
        public ConfigurationDTO Configuration { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = PARAMSET_CONFIGURATIONID, HelpMessage = "The Id of the configuration to add the new trigger to.")]
        [ValidateNotNullOrEmpty]
        public Guid ConfigurationId { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "The name for the new trigger.")]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        [Parameter(HelpMessage = "The description for the new trigger.")]
        [ValidateNotNullOrEmpty]
        public string Description { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "The type of trigger.")]
        [ValidateNotNullOrEmpty]
        public string TriggerType { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "The properties for the trigger type.")]
        public Hashtable TriggerProperties { get; set; }

        #endregion

        #region Cmdlet Overrides

        protected override void ExecuteService(IConfigurationService service)
        {
            try
            {
                // TriggerType becomes the plugin name, and ConvertHashTable turns the hashtable's
                // entries into the plugin's properties. This runs before the configuration lookup,
                // so a bad hashtable fails before any service call is made.
                var plugin = new PlugInDTO(TriggerType, ConvertHashTable(TriggerProperties));
                // Description is optional, so a missing value is sent as an empty string instead
                // of null.
                var trigger = new TriggerDTO(Name, Description ?? string.Empty, plugin);

                ConfigurationDTO existingConfig = null;
                if(ParameterSetName == PARAMSET_CONFIGURATION)
                {
                    existingConfig = service.GetConfigurationById(Configuration.Id, false, false, false);
                }
                else
                {
                    existingConfig = service.GetConfigurationById(ConfigurationId, false, false, false);
                }

                // The new trigger is appended to a copy of the reloaded configuration's trigger
                // list, and the existing triggers stay in place.
                List<TriggerDTO> triggers = existingConfig.Triggers.ToList();
                triggers.Add(trigger);
                existingConfig.Triggers = triggers;

                // The save addresses the configuration by its project Id and configuration name,
                // not by the configuration's own Id.
                TriggerDTO newTrigger = service.SaveTrigger(existingConfig.Project.Id, existingConfig.Name, trigger);
                WriteVerbose(string.Format("Added new '{0}' trigger to '{1}' configuration", trigger.Name, existingConfig.Name));
                WriteObject(newTrigger);
            }
            catch (Exception ex)
            {
                ErrorRecord errorRecord = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(errorRecord);
            }
        }

        #endregion
    }
}
