/*
 * Sends the given project to the project service's UpdateProject and writes the project the
 * service returns, turning any exception into a non-terminating error.
 */
using System;
using System.Management.Automation;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;

namespace Continua.Powershell.Cmdlets.Core
{
	/// <summary>
	/// Updates a project
	/// </summary>
	[Cmdlet(VerbsData.Update, "Project")]
    public class UpdateProject : ServiceCmdlet<IProjectService>
    {
		public override string CmdletName => @"Update-Project";

	    #region Parameters

		/// <summary>
		/// ProjectDTO object to be updated
		/// </summary>
		[Parameter(Position = 0, Mandatory = true, HelpMessage = "The ProjectDTO object to be updated")]
        [ValidateNotNull]
        public ProjectDTO Project { get; set; }

		#endregion

		/// <summary>
		/// Entry point for running the cmdlet
		/// </summary>
		/// <param name="service"></param>
		protected override void ExecuteService(IProjectService service)
        {
			try
            {
	            // The copy returned by the service, not the Project parameter, is what gets logged
	            // and written to the pipeline.
	            var project = service.UpdateProject(Project);
                WriteVerbose($"Updated '{project.Name}' project");
                WriteObject(project);
			}
            catch (Exception ex)
            {
                // The input project is attached as the error's target object so the failing record
                // can be identified.
                var error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, Project);
                WriteError(error);
            }
        }
    }
}
