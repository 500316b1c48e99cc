/*
 * Saves an edited ConfigurationDTO through the configuration service and writes the saved
 * configuration back to the pipeline. Callers change properties on an object obtained elsewhere
 * and pass the whole object, which may also be given by position.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Powershell.Cmdlets;
using System;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Configurations
{
    /// <summary>
    /// UpdateConfiguration
    /// Use to update an existing configurations properties
    /// 
    /// E.g:
    ///  - $configuration.Name = $configurationName
    ///  - Update-Configuration -Configuration $configuration
    /// </summary>
    [Cmdlet(VerbsData.Update, NounsBuild.Configuration)]
    public class UpdateConfiguration : ServiceCmdlet<IConfigurationService>
    {
        public override string CmdletName { get { return "Update-Configuration"; } }

        [Parameter(
            Mandatory = true,
            Position = 0,
            HelpMessage = "The updated ConfigurationDTO object.")]
        [ValidateNotNullOrEmpty]
        public ConfigurationDTO Configuration { get; set; }

        protected override void ExecuteService(IConfigurationService service)
        {
            // This check sits outside the try block, so a missing configuration produces a warning
            // rather than an error record.
            if( Configuration == null)
            {
                WriteWarning("No configuration specified");
                return;
            }

            try
            {
                // The object written out is the one SaveConfiguration returns, not the input
                // object. The caller therefore receives the service's saved version.
                ConfigurationDTO updatedConfiguration = service.SaveConfiguration(Configuration);

                // Output the updated configuration.
                WriteObject(updatedConfiguration);

                WriteVerbose($"Updated '{updatedConfiguration.Name}' configuration");
            }
            catch (Exception ex)
            {
                // An exception from saving is wrapped with id "-1" and category InvalidResult. No
                // configuration is written in that case.
                ErrorRecord error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(error);
            }
        }
    }
}
