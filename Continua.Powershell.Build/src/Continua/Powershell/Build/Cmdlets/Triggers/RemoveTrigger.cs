/*
 * Deletes a configuration trigger through the configuration service, given either its TriggerDTO
 * or its Guid. Trigger is the default set. The active set decides which id goes to DeleteTrigger
 * and which id is shown in the verbose message. Nothing is written to the output pipeline, and
 * failures become error records.
 */
using System;
using System.Management.Automation;

using Continua.Powershell.Cmdlets;

using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Triggers
{
  /// <summary>
  /// Removes the specified trigger.
  /// </summary>
  [Cmdlet( VerbsCommon.Remove, "Trigger", DefaultParameterSetName = ParamSet_Trigger )]
  public class RemoveTrigger : ServiceCmdlet<IConfigurationService>
  {
    /// <summary>
    /// These names must match the ParameterSetName values in the Parameter attributes and the
    /// comparisons in ExecuteService.
    /// </summary>
    private const string ParamSet_Trigger = "Trigger";
    private const string ParamSet_TriggerId = "TriggerId";

    #region Parameters
    /// <summary>
    /// The <see cref="TriggerDTO"/> of the trigger to remove.
    /// </summary>
    [Parameter( Mandatory = true, ParameterSetName = ParamSet_Trigger, HelpMessage = "The TriggerDTO of the trigger to remove." )]
    [ValidateNotNullOrEmpty]
    public TriggerDTO Trigger { get; set; }

    /// <summary>
    /// The Id of the trigger to remove.
    /// </summary>
    [Parameter( Mandatory = true, ParameterSetName = ParamSet_TriggerId, HelpMessage = "The Id of the trigger to remove." )]
    [ValidateNotNullOrEmpty]
    public Guid TriggerId { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "Remove-Trigger"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IConfigurationService service )
    {
      try
      {
        // Remove the trigger
        if ( ParameterSetName == ParamSet_Trigger )
          service.DeleteTrigger( Trigger.Id );
        else
          service.DeleteTrigger( TriggerId );

        // The same set test is repeated so the message shows the id that was deleted; it is
        // written only if DeleteTrigger returned without throwing.
        WriteVerbose( string.Format( "Removed trigger with id '{0}'", ParameterSetName == ParamSet_Trigger ? Trigger.Id : TriggerId ) );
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
