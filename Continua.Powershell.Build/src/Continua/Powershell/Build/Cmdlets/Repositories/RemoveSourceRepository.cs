/*
 * Deletes a source repository through the repository service, identified either by a RepositoryDTO
 * or directly by its Guid. Repository is the default set. The branch on ParameterSetName picks
 * which id is passed to DeleteRepository. Nothing is written to the output pipeline: success shows
 * only as a verbose message, and failures become error records.
 */
using System;
using System.Management.Automation;

using Continua.Powershell.Cmdlets;

using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Repositories
{
  /// <summary>
  /// Removes the specified source <see cref="RepositoryDTO"/> from the database.
  /// </summary>
  [Cmdlet( VerbsCommon.Remove, "SourceRepository", DefaultParameterSetName = ParamSet_Repository )]
  public class RemoveSourceRepository : ServiceCmdlet<IRepositoryService>
  {
    /// <summary>
    /// These names must match the ParameterSetName values in the Parameter attributes and the
    /// comparison in ExecuteService.
    /// </summary>
    private const string ParamSet_Repository = "Repository";
    private const string ParamSet_Id = "Id";

    #region Parameters
    /// <summary>
    /// The <see cref="RepositoryDTO"/> of the repository to be removed.
    /// </summary>
    [Parameter( ParameterSetName = ParamSet_Repository, Mandatory = true, HelpMessage = "The RepositoryDTO of the repository to be removed." )]
    [ValidateNotNullOrEmpty]
    public RepositoryDTO Repository { get; set; }

    /// <summary>
    /// The Id of the repository to be removed.
    /// </summary>
    [Parameter( ParameterSetName = ParamSet_Id, Mandatory = true, HelpMessage = "The Id of the repository to be removed." )]
    [ValidateNotNullOrEmpty]
    public Guid RepositoryId { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "Remove-SourceRepository"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IRepositoryService service )
    {
      try
      {
        // Remove the repository
        if ( ParameterSetName == ParamSet_Repository )
        {
          // Only the DTO's Id goes to the service; its Name is read only for the verbose message.
          service.DeleteRepository( Repository.Id );
          // This message is written after DeleteRepository returns, so it does not appear when the
          // delete throws.
          WriteVerbose( string.Format( "Removed '{0}' source repository", Repository.Name ) );
        }
        else
        {
          // Any set other than Repository reaches this branch, and with the two sets declared here
          // that is the Id set.
          service.DeleteRepository( RepositoryId );
          WriteVerbose( string.Format( "Removed source repository with id '{0}'", RepositoryId ) );
        }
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
