/*
 * Lists changesets from the repository service through one of three exclusive parameter sets: all
 * changesets of a repository, all changesets of a user, or one changeset by id. The switch on
 * ParameterSetName chooses the service call, and each branch fills the same list. The list is then
 * written enumerated, so each changeset becomes a separate pipeline object. Exceptions are
 * reported as error records instead of stopping the pipeline.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Collections.Generic;

using Continua.Powershell.Cmdlets;

using Continua.Shared.Extensions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Repositories
{
  /// <summary>
  /// Retrieves the <see cref="ChangesetDTO"/>s for a <see cref="RepositoryDTO"/> or <see cref="UserDTO"/>s.
  /// </summary>
  [Cmdlet( VerbsCommon.Get, "Changeset", DefaultParameterSetName = ParamSet_Repository )]
  public class GetChangeset : ServiceCmdlet<IRepositoryService>
  {
    /// <summary>
    /// These names must match both the ParameterSetName values in the Parameter attributes and the
    /// switch cases below; Repository is the default set.
    /// </summary>
    private const string ParamSet_Repository = "Repository";
    private const string ParamSet_User = "User";
    private const string ParamSet_Id = "Id";

    #region Parameters
    /// <summary>
    /// <see cref="RepositoryDTO"/> to retrieve the changesets for
    /// </summary>
    [Parameter( ParameterSetName = ParamSet_Repository, Mandatory = true, HelpMessage = "RepositoryDTO to retrieve the changesets for" )]
    [ValidateNotNullOrEmpty]
    public RepositoryDTO Repository { get; set; }

    /// <summary>
    /// <see cref="UserDTO"/> to retrieve changesets for
    /// </summary>
    [Parameter( ParameterSetName = ParamSet_User, Mandatory = true, HelpMessage = "UserDTO to retrieve changesets for" )]
    [ValidateNotNullOrEmpty]
    public UserDTO User { get; set; }

    /// <summary>
    /// Id of the changeset to retrieve
    /// </summary>
    [Parameter( ParameterSetName = ParamSet_Id, Mandatory = true, HelpMessage = "Id of the changeset to retrieve" )]
    [ValidateNotNullOrEmpty]
    public Guid Id { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "Get-Changeset"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IRepositoryService service )
    {
      try
      {
        // Each of the three cases below assigns this list before it is written out.
        List<ChangesetDTO> changesets = null;
        switch (this.ParameterSetName)
        {
          case ParamSet_Repository:
            WriteVerbose("Retrieving changesets for '" + this.Repository.Name + "' repository");
            // ToList enumerates the service result inside the try block, so an exception raised
            // while enumerating is reported through the catch below.
            changesets = service.GetChangesetsForRepository(this.Repository.Id).ToList();

            break;
          case ParamSet_User:
            WriteVerbose("Retrieving changesets for user '" + this.User.UserName + "'");
            // Only the user's Id is sent to the service; UserName is read just for the verbose
            // message.
            changesets = service.GetChangesetsForUser(this.User.Id).ToList();

            break;
          case ParamSet_Id:
            changesets = new List<ChangesetDTO>();

            WriteVerbose( string.Format( "Retrieving changeset for id '{0}'", this.Id ) );
            // Wrapping the single lookup in a list lets the one enumerated WriteObject call below
            // serve all three parameter sets.
            changesets.AddIfNotNull( service.GetChangesetById( this.Id ) );
            break;
        }

        // Passing true enumerates the list, so each changeset is written on its own, and an empty
        // list writes nothing.
        WriteObject(changesets, true);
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
