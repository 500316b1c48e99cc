/*
 * Stops one build through the build service and writes the build record the service returns. The
 * build is named by a BuildDTO or by its integer id, each in its own parameter set. Either way,
 * Stop receives an int id. Errors are caught and reported as non-terminating errors.
 */
using Continua.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Powershell.Cmdlets;
using System;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Configurations
{
    /// <summary>
    /// StopBuild
    /// 
    /// E.g:
    ///  - Stop-Build -Build $build
    /// </summary>
    [Cmdlet(VerbsLifecycle.Stop, NounsBuild.Build, DefaultParameterSetName = ParamSet_Build)]
    public class StopBuild : ServiceCmdlet<IBuildService>
    {
        /// <summary>
        /// The Build set is the default when binding cannot tell which set the caller meant.
        /// </summary>
        private const string ParamSet_Build = "Build";
        private const string ParamSet_BuildId = "BuildId";

        public override string CmdletName { get { return "Stop-Build"; } }

        [Parameter(
            Mandatory = true,
            ParameterSetName = ParamSet_Build,
            HelpMessage = "The BuildDTO object for the build to be stopped.")]
        [ValidateNotNullOrEmpty]
        public BuildDTO Build { get; set; }

        [Parameter(
            Mandatory = true,
            ParameterSetName = ParamSet_BuildId,
            HelpMessage = "The Id of the build to be stopped.")]
        [ValidateNotNullOrEmpty]
        public int BuildId { get; set; }

        protected override void ExecuteService(IBuildService service)
        {
            try
            {
                BuildDTO result = null;

                // The id is picked by the same parameter-set test as the branch below, so the
                // message names the build that Stop receives.
                WriteVerbose($"Stopping build with id '{(ParameterSetName == ParamSet_Build ? Build.Id: BuildId)}'...");

                if (ParameterSetName == ParamSet_Build)
                {
                    // Only the Id of the supplied BuildDTO is sent. Other fields on the object
                    // play no part in stopping the build.
                    result = service.Stop(Build.Id);
                }
                else
                {
                    result = service.Stop(BuildId);
                }

                WriteVerbose($"Successfully stopped build");

                // Output the new stopped build.
                WriteObject(result);
            }
            catch(Exception ex)
            {
                // On failure, this error is written in place of a build object, and any following
                // pipeline input is still processed.
                ErrorRecord error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(error);
            }
        }
    }
}
