/*
 * Implements Get-Trigger, which lists the non-deleted triggers of one build configuration,
 * optionally narrowed by case-insensitive wildcard patterns on trigger name and plugin type. The
 * configuration is chosen either by a ConfigurationDTO or by its Guid, each in its own parameter
 * set, and in both cases it is fetched again from the configuration service. The filters are
 * chained lazily and only run when WriteObject enumerates the result. Any exception, including one
 * raised during that enumeration, is reported as a non-terminating error rather than stopping the
 * pipeline.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Powershell.Cmdlets;
using Continua.Powershell.Build.Cmdlets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Triggers
{
    [Cmdlet(VerbsCommon.Get, "Trigger", DefaultParameterSetName = ParamSet_Configuration)]
    public class GetTrigger : ServiceCmdlet<IConfigurationService>
    {
        private const string ParamSet_Configuration = "Configuration";
        private const string ParamSet_ConfigurationId = "ConfigurationId";

        public override string CmdletName { get { return "Get-Trigger"; } }

        #region Parameters
        [Parameter(Mandatory = true, ParameterSetName = ParamSet_Configuration, HelpMessage = "The ConfigurationDTO of the configuration to retrieve triggers for.")]
        [ValidateNotNullOrEmpty]
        public ConfigurationDTO Configuration { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = ParamSet_ConfigurationId, HelpMessage = "The Id of the configuration to retrieve triggers for.")]
        [ValidateNotNullOrEmpty]
        public Guid ConfigurationId { get; set; }

        [Parameter(HelpMessage = "Filter the trigger collection by name.")]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        [Parameter(HelpMessage = "Filter the trigger collection by type.")]
        [ValidateNotNullOrEmpty]
        public string Type { get; set; }
        #endregion

        protected override void ExecuteService(IConfigurationService service)
        {

            try
            {
                ConfigurationDTO cfg = null;
                if (ParameterSetName == ParamSet_Configuration)
                {
                    // Reloads the configuration by Id instead of using the passed object, so the
                    // triggers reflect the server's current state.
                    cfg = service.GetConfigurationById(Configuration.Id, false, false, false);
                }
                else
                {
                    cfg = service.GetConfigurationById(ConfigurationId, false, false, false);
                }

                WriteVerbose(string.Format("Retrieving triggers for '{0}' configuration...", cfg.Name));
                // Triggers flagged Deleted are dropped before any user filter applies.
                IEnumerable<TriggerDTO> triggers = cfg.Triggers.Where(t => !t.Deleted);

                if (!string.IsNullOrEmpty(Name))
                {
                    WriteVerbose(string.Format("Filtering triggers where name matches '{0}'", Name));
                    // WildcardPattern accepts *, ? and [] syntax, and matching ignores case, so
                    // 'nightly*' matches 'Nightly Build'.
                    var namePattern = new WildcardPattern(Name, WildcardOptions.IgnoreCase);
                    triggers = triggers.Where(t => namePattern.IsMatch(t.Name));
                }

                if (!string.IsNullOrEmpty(Type))
                {
                    WriteVerbose(string.Format("Filtering triggers where type matches '{0}'", Type));
                    var typePattern = new WildcardPattern(Type, WildcardOptions.IgnoreCase);
                    // Type is matched against the trigger's plugin name, such as Git or
                    // Subversion, not against a .NET type.
                    triggers = triggers.Where(t => typePattern.IsMatch(t.PlugIn.Name));
                }

                // Passing true enumerates the sequence so that each trigger becomes its own
                // pipeline object; this is also where the deferred Where filters actually execute.
                WriteObject(triggers, true);
                WriteVerbose("Trigger retrieved successfully");
                
            }
            catch (Exception ex)
            {
                // Every failure maps to the same error id and the InvalidResult category, and
                // WriteError keeps it non-terminating.
                ErrorRecord errorRecord = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(errorRecord);
            }

        }
    }
}
