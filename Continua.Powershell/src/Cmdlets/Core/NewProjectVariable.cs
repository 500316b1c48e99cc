using System;
using System.Linq;
using System.Management.Automation;
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Powershell.Validation;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Powershell.Cmdlets.Core
{
	/// <summary>
	/// Creates a new variable and adds it to one or more workflows
	/// </summary>
	[Cmdlet(VerbsCommon.New, "ProjectVariable")]
    public class NewProjectVariable : ServiceCmdlet<IProjectService>
    {
	    private string _name = string.Empty;

	    private string _value = string.Empty;

	    private string _description = string.Empty;

	    /// <summary>
	    /// A variable created without -Type defaults to text.
	    /// </summary>
	    private string _type = @"text";

		public override string CmdletName => @"New-ProjectVariable";
		
		#region Parameters

		/// <summary>
		/// Project object to request details for
		/// </summary>
		[Parameter(HelpMessage = "Create the variable for this project.")]
		[ValidateNotNullOrEmpty]
        public ProjectDTO Project { get; set; }

		/// <summary>
		/// Name of project to request details for
		/// </summary>
		[Parameter(HelpMessage = "Create the variable for this project. Finds the matching project by Name.")]
		[ValidateNotNullOrEmpty]
        public string ProjectName { get; set; }

		/// <summary>
		/// List of projects to request details for
		/// </summary>
		[Parameter(HelpMessage = "Create the variable and attach to the this list of projects.")]
        [ValidateNotNullOrEmpty]
        public string ProjectList { get; set; }

		/// <summary>
		/// Name of the new variable
		/// </summary>
	    [Parameter(HelpMessage = "The name of the new variable")]
		[ValidateNotNullOrEmpty]
		public string Name
	    {
		    get { return _name; }
		    set { _name = value; }
	    }

		/// <summary>
		/// Value of the variable
		/// </summary>
	    [Parameter(HelpMessage = "Value of the variable.")]
		[ValidateNotNull]
		public string Value
		{
			get { return _value; }
			set { _value = value; }
		}

		/// <summary>
		/// Description of the variable
		/// </summary>
		[Parameter(HelpMessage = "Description of the variable.")]
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		/// <summary>
		/// Type of variable
		/// </summary>
		[Parameter(HelpMessage = "The variable type. Eg. Numeric, Text, Expression etc.")]
        [ValidateNotNullOrEmpty]
        [CustomValidateEnum(EnumType = typeof(ElementType))]
        public string Type
		{
			get { return _type; }
			set { _type = value; }
		}

		private bool _ignoreFailures = false;

		/// <summary>
		/// Ignore any failures while finding a project and just don't try to create the variable there.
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
	            // Unlike Get-Project, omitting every selector is refused here instead of meaning
	            // all projects, so a variable is never added everywhere by accident.
	            if (Project == null && ProjectName == null && ProjectList == null)
	            {
		            WriteWarning(@"A project must be specified");
		            return;
	            }

                var projects = ProjectCommon.GetProjects(this, service, Project, ProjectName, ProjectList, _ignoreFailures);

                if (!projects.Any())
                {
                    WriteWarning(@"No valid projects specified");
                    return;
                }

                // Do the work
				AddVariableToProjects(service, projects);
			}
            catch (Exception ex)
            {
                var error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(error);
            }
        }

		private void AddVariableToProjects(IProjectService service, System.Collections.Generic.IEnumerable<ProjectDTO> projects)
		{
			// One variable object is built once and reused for every project; after each
			// successful update it is replaced by the server's copy, so later projects receive
			// that returned instance.
			var variableDto = VariableCommon.GetVariable(this, Name, Description, Value, Type);
			var added = false;

			// Create the variable for any projects
			if (projects != null)
			{
				foreach (var p in projects)
				{
					try
					{
						// Null entries in the resolved list are skipped silently and do not count
						// as failures.
						if (p != null)
						{
							// This project does not already have a variable with this name
							if (p.Variables.Count(x => x.Name.Equals(variableDto.Name, StringComparison.CurrentCultureIgnoreCase)) <= 0)
							{
								p.Variables.Add(variableDto);
								var result = service.UpdateProject(p);
								// The server's copy is found by case-sensitive name match, unlike
								// the case-insensitive duplicate check above.
								variableDto = result.Variables.Find(vari => vari.Name.Equals(variableDto.Name));
								// Set as soon as one project succeeds; the variable is written out
								// once at the end, not per project.
								added = true;

								WriteVerbose($"Added variable '{variableDto.Name}' to '{p.Name}' project");
							}
							else
								WriteWarning($"Project '{p.Name}' already has a variable named '{variableDto.Name}'");
						}
					}
					catch (Exception ex)
					{
						// With IgnoreFailures a failing project becomes a warning and the loop
						// continues; otherwise the exception escapes to ExecuteService and later
						// projects are not touched.
						if (_ignoreFailures)
							WriteWarning($"Unable to add variable to project '{p.Name}' {ex.Message}");
						else
							throw;
					}
				}
			}

			// If every project already had the name or failed with failures ignored, only a
			// warning is written and nothing goes down the pipeline.
			if (added)
			{
				WriteObject(variableDto);
			}
			else
				WriteWarning($"Unable to add variable '{variableDto.Name}' to any project.");
		}
	}
}
