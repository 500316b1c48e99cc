/*
 * Starts a new build of one configuration through the build service and writes the resulting build
 * record to the pipeline. The configuration is given either as a ConfigurationDTO or as its Guid
 * id, in separate parameter sets. Both sets reduce to one Guid before the single Start call.
 * Errors from the service are caught and reported as non-terminating errors.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Powershell.Cmdlets;
using System;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Configurations
{
    /// <summary>
    /// QueueConfiguration
    /// Queues a new build of a specific configuration.
    /// 
    /// E.g:
    ///  - Queue-Configuration -Configuration $configuration
    /// </summary>
    [Cmdlet("Queue", NounsBuild.Configuration, DefaultParameterSetName = ParamSet_Configuration)]
    public class QueueConfiguration : ServiceCmdlet<IBuildService>
    {
        private const string ParamSet_Configuration = "Configuration";
        private const string ParamSet_ConfigurationId = "ConfigurationId";

        public override string CmdletName
        {
            get { return "Queue-Configuration"; }
        }

        [Parameter(
            Mandatory = true,
            ParameterSetName = ParamSet_Configuration,
            HelpMessage = "The ConfigurationDTO of the configuration to be queued.")]
        [ValidateNotNullOrEmpty]
        public ConfigurationDTO Configuration { get; set; }

        [Parameter(
            Mandatory = true,
            ParameterSetName = ParamSet_ConfigurationId,
            HelpMessage = "The Id of the configuration to be queued.")]
        [ValidateNotNullOrEmpty]
        public Guid ConfigurationId { get; set; }

        protected override void ExecuteService(IBuildService service)
        {
            try
            {

                // Resolving the id once here means the verbose message and the Start call always
                // use the same value, whichever parameter set was bound.
                Guid id = ParameterSetName == ParamSet_Configuration ? Configuration.Id : ConfigurationId;

                WriteVerbose($"Queuing configuration with id '{id}'...");

                BuildDTO queuedBuild = service.Start(id);

                // The name is read from the returned build's Configuration, not from the input. In
                // the ConfigurationId set, where no configuration object was given, the name
                // therefore comes from the service's reply.
                WriteVerbose($"Successfully start build for '{queuedBuild.Configuration.Name}' configuration");

                // Output the new queued build.
                WriteObject(queuedBuild);
            }
            catch (Exception ex)
            {
                // A failed Start writes this error and no build object, so callers that capture
                // output get nothing for that configuration.
                ErrorRecord error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(error);
            }
        }
    }
}
