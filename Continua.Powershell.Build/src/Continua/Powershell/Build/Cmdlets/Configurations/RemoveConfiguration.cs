/*
 * Deletes one configuration from a project. The configuration service is used for lookup and
 * deletion, and the project service resolves a project given by name. The project comes from
 * either the Project or the ProjectName parameter set. The configuration comes from the optional
 * Configuration object, or else from ConfigurationName looked up inside that project. Before
 * deleting, the code checks that the configuration's project id equals the resolved project's id,
 * so a configuration from another project is refused with an exception. All exceptions, including
 * that one, are written as non-terminating errors.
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
    /// RemoveConfiguration
    /// Used to remove a configuration from an Continua CI server.
    /// 
    /// E.g:
    ///  - Remove-Configuration -projectName $projectName -configurationName $configurationName
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, NounsBuild.Configuration, DefaultParameterSetName = ParamSet_Project)]
    public class RemoveConfiguration : MultipleServiceCmdlet<IConfigurationService, IProjectService>
    {
        public override string CmdletName { get { return "Remove-Configuration"; } }

        private const string ParamSet_Project = "Project";
        private const string ParamSet_ProjectName = "ProjectName";

        [Parameter(
            ParameterSetName = ParamSet_Project,
            Mandatory = true,
            HelpMessage = "The ProjectDTO of the project to remove the configuration from.")]
        [ValidateNotNullOrEmpty]
        public ProjectDTO Project { get; set; }

        [Parameter(
            ParameterSetName = ParamSet_ProjectName,
            Mandatory = true,
            HelpMessage = "The name of the project to remove the configuration from.")]
        [ValidateNotNullOrEmpty]
        public string ProjectName { get; set; }

        /// <summary>
        /// Configuration and ConfigurationName belong to every parameter set and neither is
        /// mandatory. When both are given, the Configuration object wins. When neither is given,
        /// the cmdlet warns and returns without deleting anything.
        /// </summary>
        [Parameter(
            HelpMessage = "The ConfigurationDTO of the configuration to be removed from the project.")]
        [ValidateNotNullOrEmpty]
        public ConfigurationDTO Configuration { get; set; }

        [Parameter(
            HelpMessage = "The name of the configuration to be removed from the project.")]
        [ValidateNotNullOrEmpty]
        public string ConfigurationName { get; set; }

        protected override void ExecuteService(IConfigurationService configService, IProjectService projectService)
        {
            try
            {
                ProjectDTO project = null;
                if (ParameterSetName == ParamSet_Project)
                {
                    project = Project;
                }
                else
                {
                    // If no project has this name, project may be null, which is reported as an
                    // error before anything is deleted.
                    project = projectService.GetProjectByName(ProjectName);
                }

                ConfigurationDTO configToRemove = null;
                if (Configuration != null)
                {
                    configToRemove = Configuration;
                }
                else if (!string.IsNullOrEmpty(ConfigurationName))
                {
                    // The lookup is scoped by project.Id, so a configuration with the same name in
                    // a different project is not returned here.
                    configToRemove = configService.GetConfigurationByName(project.Id, ConfigurationName, false, false, false);
                }
                else
                {
                    WriteWarning("No configuration specified");
                    return;
                }

                // The configuration must belong to the stated project.
                if (project == null || configToRemove.Project.Id != project.Id)
                {
                    // In the ProjectName set, ProjectName appears in the message. In the Project
                    // set ProjectName is null, so the ?? falls back to Project.Name.
                    throw new ContinuaCmdletException($"Configuration '{configToRemove.Name}' is not in project '{ProjectName ?? Project.Name}'", CmdletName);
                }

                // Deletion is by configuration id only. The project check above is what ties the
                // delete to the stated project.
                configService.DeleteConfiguration(configToRemove.Id);

                // The deletion is reported on the warning stream, so it shows even without
                // -Verbose. Nothing is written to the output pipeline.
                WriteWarning($"Deleted '{configToRemove.Name}' configuration from '{project.Name}' project");
            }
            catch (Exception ex)
            {
                ErrorRecord error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(error);
            }
        }
    }
}
