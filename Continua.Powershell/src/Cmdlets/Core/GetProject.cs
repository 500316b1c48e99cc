using System;
using System.Management.Automation;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;

namespace Continua.Powershell.Cmdlets.Core
{
	/// <summary>
	/// Gets a project
	/// </summary>
    [Cmdlet(VerbsCommon.Get, "Project")]
    public class GetProject : ServiceCmdlet<IProjectService>
    {
	    public override string CmdletName => @"Get-Project";

	    #region Parameters

	    /// <summary>
		/// Project object to request details for
		/// </summary>
	    [Parameter]
	    [ValidateNotNullOrEmpty]
	    public ProjectDTO Project { get; set; }

	    /// <summary>
		/// Name of project to request details for
		/// </summary>
	    [Parameter]
	    [ValidateNotNullOrEmpty]
	    public string ProjectName { get; set; }

	    /// <summary>
		/// List of projects to request details for
		/// </summary>
	    [Parameter]
	    [ValidateNotNullOrEmpty]
	    public string ProjectList { get; set; }

	    private bool _ignoreFailures = false;
		/// <summary>
		/// Ignore any failures while finding a project
		/// </summary>
	    [Parameter]
	    public SwitchParameter IgnoreFailures
	    {
		    get { return _ignoreFailures; }
		    set { _ignoreFailures = value; }
	    }

		#endregion

		/// <summary>
		/// Entry point for running the cmdlet
		/// </summary>
		/// <param name="service"></param>
		protected override void ExecuteService(IProjectService service)
        {
            try
            {
	            // With no project, name or list given, every project is returned; once any
	            // selector is set, only the matching projects are resolved, and IgnoreFailures
	            // applies only to that lookup.
	            var projects = Project == null && ProjectName == null && ProjectList == null ? 
		            service.GetProjects(Array.Empty<string>()) : 
		            ProjectCommon.GetProjects(this, service, Project, ProjectName, ProjectList, _ignoreFailures);

                // Passing true enumerates the collection, so each project goes down the pipeline
                // as a separate object rather than one array.
                WriteObject(projects, true);
            }
            catch (Exception ex)
            {
                // A failure here, including one not ignored by IgnoreFailures, ends the cmdlet
                // with one error record and no partial output.
                var error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(error);
            }
        }
    }
}
