using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Extensions;

namespace Continua.Powershell.Cmdlets.Core
{
	/// <summary>
	/// Removes a project
	/// </summary>
	[Cmdlet(VerbsCommon.Remove, "Project")]
	public class RemoveProject : ServiceCmdlet<IProjectService>
	{
		public override string CmdletName => @"Remove-Project";

		#region Parameters

		/// <summary>
		/// Project object to remove
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public ProjectDTO Project { get; set; }

		/// <summary>
		/// Name of project to remove
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string ProjectName { get; set; }

		/// <summary>
		/// List of projects to remove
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
				// With no selector at all, every project on the server is deleted, not none.
				IEnumerable<ProjectDTO> projects = null;

				if (Project == null && ProjectName == null && ProjectList == null)
				{
					// Get all the projects
					projects = service.GetProjects(Array.Empty<string>());
				}
				else
				{
					projects = ProjectCommon.GetProjects(this, service, Project, ProjectName, ProjectList, _ignoreFailures);
				}

				// Do the work
				RemoveProjects(service, projects);
			}
			catch (Exception ex)
			{
				var error = new ErrorRecord(ex, "-1", ErrorCategory.ObjectNotFound, null);
				WriteError(error);
			}
		}

		private void RemoveProjects(IProjectService service, IEnumerable<ProjectDTO> projects)
		{
			projects.Each(project =>
			{
				try
				{
					// Check to see if the project exists first. If it doesn't we write a warning, doing this removes the exceptions.
					if (service.GetProjects(Array.Empty<string>()).Count(x => x.Id == project.Id) > 0)
					{
						service.DeleteProject(project.Id);
						WriteVerbose($"Deleted '{project.Name}' project");
					}
					else
						WriteWarning($"Project '{project.Name}' does not exist");
				}
				catch (Exception ex)
				{
					// With IgnoreFailures the remaining projects are still deleted; otherwise the
					// first failure stops the loop and is reported as ObjectNotFound.
					if (_ignoreFailures)
						WriteWarning($"Unable to delete project '{project.Name}' {ex.Message}");
					else
						throw;
				}
			});
		}
	}
}
