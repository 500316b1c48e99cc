using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System.Management.Automation;
using Continua.Powershell.Cmdlets;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using System;

namespace Continua.Powershell.Build.Cmdlets.Configurations
{
    /// <summary>
    /// <para type="synopsis">This cmdlets returns all configurations within a specified Project</para>
    /// <para type="description">
    /// This cmdlet returns data on all configurations with the specified Project.
    /// To run this cmdlet, you provide the configuration ProjectName or a ProjectDTO object.
    /// This cmdlet expects a valid ProjectDTO or ProjectName to be passed into it. ConfigurationName can be passed in as an optional parameter.
    /// When using the ProjectName parameter, make sure that ProjectName does not have leading or trailing whitespace.
    /// This cmdlet may write an error if a invalid ProjectName is passed in, a invalid ConfigurationName is present 
    /// or if the user does not have the correct permissions to access the configuration.
    /// </para>
    /// <example>
    ///   <code>PS C:\> Get-Configuration -Project $project1 -ConfigurationName "configuration1" 
    ///   OR
    ///   PS C:\> Get-Configuration -ProjectName "project1" -ConfigurationName "configuration1"
    ///   </code>
    ///   <para>This command gets the configurations named 'configuration1' from the project named also named 'project1' by passing the ProjectDTO or ProjectName as a parameter. </para>
    /// </example>
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "Configuration", DefaultParameterSetName = ParamSet_Project)]
    public class GetConfiguration : MultipleServiceCmdlet<IConfigurationService, IProjectService>
    {
        /// <summary>
        /// These strings must match the ParameterSetName values on the parameters and
        /// DefaultParameterSetName on the class.
        /// </summary>
        private const string ParamSet_Project = "Project";
        private const string ParamSet_ProjectName = "ProjectName";

        public override string CmdletName
        {
            get
            {
                return "Get-Configuration";
            }
        }

        /// <summary>
        /// <para type="description">The ProjectDTO to retrieve the configuration from.</para>
        /// </summary>
        [Parameter(ParameterSetName = ParamSet_Project, Mandatory = true, HelpMessage = "The ProjectDTO to retrieve the configuration from.")]
        [ValidateNotNullOrEmpty()]
        public ProjectDTO Project;

        /// <summary>
        /// <para type="description">The ProjectName to retrieve the configuration from.</para>
        /// </summary>
        [Parameter(ParameterSetName = ParamSet_ProjectName, Mandatory = true, HelpMessage = "The Project Name to retrieve the configuration from.")]
        [ValidateNotNullOrEmpty()]
        public string ProjectName { get; set; }

        /// <summary>
        /// <para type="description">
        /// The name of the configuration to return. Supports wildcard.
        /// Optional. If not provided, all configurations will be returned.
        /// </para>
        /// </summary>
        [Parameter(HelpMessage = "Optional. The name of the specific configuration to return. Supports wildcards.")]
        [ValidateNotNullOrEmpty()]
        public string ConfigurationName { get; set; }

        protected override void ExecuteService(IConfigurationService configService, IProjectService projService)
        {
            try
            {
                ProjectDTO project = null;
                // Project and ProjectName are in exclusive mandatory sets, so exactly one of them
                // is bound here.
                if (ParameterSetName == ParamSet_Project)
                {
                    project = Project;
                }
                else
                {
                    // The name is passed on as given, so leading or trailing whitespace can stop a
                    // match. If the lookup yields null, the project.Id access below throws and
                    // ends up as an error record.
                    project = projService.GetProjectByName(ProjectName);
                }

                // The second argument is passed as false. Its meaning belongs to the service.
                var configsToReturn = configService.GetConfigurationsForProject(project.Id, false);

                // filter based on parameters
                if (!string.IsNullOrEmpty(ConfigurationName))
                {
                    WriteVerbose(string.Format("Filtering configurations by name '{0}'", ConfigurationName));
                    // The match ignores case, so "Config*" also matches "config1".
                    var namePattern = new WildcardPattern(ConfigurationName, WildcardOptions.IgnoreCase);
                    configsToReturn = configsToReturn.Where(delegate (ConfigurationDTO config)
                    {
                        return namePattern.IsMatch(config.Name);
                    });

                }
                // Enumerating here runs the deferred filter and writes each configuration to the
                // pipeline separately.
                WriteObject(configsToReturn, true);
            }
            catch (Exception ex)
            {
                ErrorRecord r = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(r);
            }
        }
    }
}
