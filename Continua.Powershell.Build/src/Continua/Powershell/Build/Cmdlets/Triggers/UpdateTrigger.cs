/*
 * Saves a trigger for a configuration through the configuration service. The configuration is
 * reloaded from the service by its id, whether it was given as a ConfigurationDTO or a Guid.
 * SaveTrigger then receives the configuration's project id and name, not its id, together with the
 * trigger. The saved trigger returned by the service is written to the pipeline, and failures
 * become error records.
 */
using System;
using System.Management.Automation;

using Continua.Powershell.Cmdlets;

using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Triggers
{
  /// <summary>
  /// Updates a trigger of a specified configuration.
  /// </summary>
  [Cmdlet( VerbsData.Update, "Trigger", DefaultParameterSetName = ParamSet_Configuration )]
  public class UpdateTrigger : ServiceCmdlet<IConfigurationService>
  {
    /// <summary>
    /// Configuration is the default set; these names must match the Parameter attributes and the
    /// comparison in ExecuteService.
    /// </summary>
    private const string ParamSet_Configuration = "Configuration";
    private const string ParamSet_ConfigurationId = "ConfigurationId";

    #region Parameters
    /// <summary>
    /// The <see cref="ConfigurationDTO"/> of the configuration that the trigger belongs to.
    /// </summary>
    [Parameter( Mandatory = true, ParameterSetName = ParamSet_Configuration, HelpMessage = "The ConfigurationDTO of the configuration that the trigger belongs to." )]
    [ValidateNotNullOrEmpty]
    public ConfigurationDTO Configuration { get; set; }

    /// <summary>
    /// The Id of the configuration that the trigger belongs to.
    /// </summary>
    [Parameter( Mandatory = true, ParameterSetName = ParamSet_ConfigurationId, HelpMessage = "The Id of the configuration that the trigger belongs to." )]
    [ValidateNotNullOrEmpty]
    public Guid ConfigurationId { get; set; }

    /// <summary>
    /// The <see cref="TriggerDTO"/> of the trigger to update.
    /// </summary>
    [Parameter( Mandatory = true, HelpMessage = "The TriggerDTO of the trigger to update." )]
    [ValidateNotNullOrEmpty]
    public TriggerDTO Trigger { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "Update-Trigger"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IConfigurationService service )
    {
      try
      {
        ConfigurationDTO config = null;

        // Even when a ConfigurationDTO is passed, only its Id is used and the configuration is
        // fetched again from the service.
        if ( ParameterSetName == ParamSet_Configuration )
          config = service.GetConfigurationById( Configuration.Id, false, false, false );
        else
          config = service.GetConfigurationById( ConfigurationId, false, false, false );
        
        // The configuration is identified here by project id plus configuration name, both taken
        // from the reloaded configuration.
        var updatedTrigger = service.SaveTrigger( config.Project.Id, config.Name, Trigger );

        // The trigger name comes from the returned trigger and the configuration name from the
        // reloaded configuration.
        WriteVerbose( string.Format( "Updated '{0}' trigger for '{1}' configuration", updatedTrigger.Name, config.Name ) );
        WriteObject( updatedTrigger );
      }
      catch ( Exception ex )
      {
        var error = new ErrorRecord( ex, "-1", ErrorCategory.InvalidResult, null );
        WriteError( error );
      }
    }
    #endregion
  }
}
