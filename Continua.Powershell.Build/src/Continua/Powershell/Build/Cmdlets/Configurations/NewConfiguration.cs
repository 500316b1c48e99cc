/*
 * Creates one configuration in a project and writes the service's result to the pipeline. The
 * target project comes either straight from -Project or, under the ProjectName parameter set, from
 * IProjectService.GetProjectByName. The request carries the project's id, name and slug, together
 * with -Name, -Description and -VersionFormat. Any exception, including one from the project
 * lookup, becomes a non-terminating error record, and nothing is written.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Powershell.Cmdlets;
using System;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Configurations
{
    /// <summary>
    /// Project is the default set, so a call that gives only -Name binds to it and asks for
    /// -Project rather than -ProjectName.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "Configuration", DefaultParameterSetName = ParamSet_Project)]
    public class NewConfiguration : MultipleServiceCmdlet<IConfigurationService, IProjectService>
    {
        private const string ParamSet_Project = "Project";
        private const string ParamSet_ProjectName = "ProjectName";

        public override string CmdletName
        {
            get
            {
                return "New-Configuration";
            }
        }

        /// <summary>
        /// <para type="description">
        /// The name of the new configuration.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = true, HelpMessage = "The name of the new configuration.")]
        [ValidateNotNullOrEmpty()]
        public string Name { get; set; }

        /// <summary>
        /// <para type="description">
        /// The description of the new configuration.
        /// Optional.
        /// </para>
        /// </summary>
        [Parameter(HelpMessage = "Optional. The description of the new configuration.")]
        [ValidateNotNullOrEmpty()]
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }
        /// <summary>
        /// Starts empty, so an omitted -Description still passes a non-null string to the
        /// ConfigurationDTO constructor. ValidateNotNullOrEmpty rejects an explicit empty value.
        /// </summary>
        private string _description = string.Empty;

        /// <summary>
        /// <para type="description">The Project to create the configuration in.</para>
        /// </summary>
        [Parameter(ParameterSetName = ParamSet_Project, Mandatory = true, HelpMessage = "The ProjectDTO of the project to add the new configuration to.")]
        [ValidateNotNullOrEmpty()]
        public ProjectDTO Project { get; set; }

        /// <summary>
        /// <para type="description">The ProjectName to create the configuration in.</para>
        /// </summary>
        [Parameter(ParameterSetName = ParamSet_ProjectName, Mandatory = true, HelpMessage = "The name of the project to the new configuration to.")]
        [ValidateNotNullOrEmpty()]
        public string ProjectName { get; set; }

        [Parameter(HelpMessage = "Optional. The format of the build versions")]
        [ValidateNotNullOrEmpty()]
        public string VersionFormat 
        {
            get
            {
                return _versionFormat;
            }
            set
            {
                _versionFormat = value;
            }
        }
        /// <summary>
        /// Used when -VersionFormat is omitted; it is the same format the import cmdlet gives every
        /// configuration it creates.
        /// </summary>
        private string _versionFormat = "1.0.0.$Build.BuildNumber$";

        protected override void ExecuteService(IConfigurationService configService, IProjectService projectService)
        {
            try
            {
                ProjectDTO project = null;
                // PowerShell sets ParameterSetName from the parameters that were bound, so only
                // one of Project and ProjectName is filled here.
                if (ParameterSetName == ParamSet_Project)
                {
                    project = Project;
                }
                else
                {
                    project = projectService.GetProjectByName(ProjectName);
                }
                var request = new ConfigurationDTO(Name, Description);
                // Only the project's id, name and slug are sent, wrapped in a SecurableEntityDTO.
                request.Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug);
                request.VersionFormat = VersionFormat;
                var configuration = configService.AddConfiguration(request);
                WriteVerbose(string.Format("Added configuration '{0}' to project '{1}'", request.Name, project.Name));
                // The configuration returned by AddConfiguration is written rather than the
                // request, so callers see whatever the service filled in.
                WriteObject(configuration);
            }
            catch (Exception ex)
            {
                ErrorRecord r = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(r);
            }
        }
    }
}
