/*
 * Adds a user-name mapping to a source repository through the repository service and writes the
 * stored mapping to the pipeline. ExecuteService builds a RepositoryUserMapDTO from the two
 * mandatory parameters and passes it to AddRepositoryUserMap. It then replaces the local object
 * with the value the service returns. Any exception is turned into an error record through
 * WriteError, so the pipeline keeps running.
 */
using System;
using System.Management.Automation;

using Continua.Powershell.Cmdlets;

using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Repositories
{
  /// <summary>
  /// Creates a new <see cref="RepositoryUserMapDTO"/>.
  /// </summary>
  [Cmdlet( VerbsCommon.Add, "RepositoryUserMapping" )]
  public class AddRepositoryUserMapping : ServiceCmdlet<IRepositoryService>
  {
    #region Parameters
    /// <summary>
    /// The user name to map to the user.
    /// </summary>
    [Parameter( Mandatory = true, HelpMessage = "The user name to map to the user." )]
    [ValidateNotNullOrEmpty]
    public string UserName { get; set; }

    /// <summary>
    /// <see cref="RepositoryDTO"/> object to add the user mapping to.
    /// </summary>
    [Parameter( Mandatory = true, HelpMessage = "RepositoryDTO object to add the user mapping to." )]
    [ValidateNotNullOrEmpty]
    public RepositoryDTO Repository { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "Add-RepositoryUserMapping"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IRepositoryService service )
    {
      try
      {
        var mappingDto = new RepositoryUserMapDTO();
        mappingDto.Username = UserName;
        // The mapping holds the entity reference produced by ToEntityDTO, not the full
        // RepositoryDTO that was passed in.
        mappingDto.Repository = Repository.ToEntityDTO();

        // The service's returned object replaces the locally built one, so WriteObject below emits
        // what the service gave back.
        mappingDto = service.AddRepositoryUserMap( mappingDto );

        WriteVerbose( string.Format( "Added new user mapping for user '{0}' to '{1}' source repository", UserName, Repository.Name ) );
        WriteObject( mappingDto );
      }
      catch ( Exception ex )
      {
        // Every failure is reported with error id "-1", category InvalidResult and no target
        // object.
        var error = new ErrorRecord( ex, "-1", ErrorCategory.InvalidResult, null );
        WriteError( error );
      }
    }
    #endregion
  }
}
