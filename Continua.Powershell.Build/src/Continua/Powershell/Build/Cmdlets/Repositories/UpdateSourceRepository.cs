/*
 * Replaces the plug-in properties of an existing source repository and saves it through the
 * repository service. The RepositoryDTO that is passed in is changed in place. Its PlugIn is
 * rebuilt from the existing plug-in name and the converted hashtable only. The repository returned
 * by the service is then written to the pipeline, and failures become error records.
 */
using System;
using System.Management.Automation;
using System.Collections;

using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

using Continua.Plugins.DTO;
using Continua.Powershell.Cmdlets;

namespace Continua.Powershell.Build.Cmdlets.Repositories
{
  /// <summary>
  /// Updates the provided source <see cref="RepositoryDTO"/> in the database.
  /// </summary>
  [Cmdlet( VerbsData.Update, "SourceRepository" )]
  public class UpdateSourceRepository : ServiceCmdlet<IRepositoryService>
  {
    #region Parameters
    /// <summary>
    /// The <see cref="RepositoryDTO"/> of the repository to be updated.
    /// </summary>
    [Parameter( Mandatory = true, HelpMessage = "The RepositoryDTO of the repository to be updated." )]
    [ValidateNotNullOrEmpty]
    public RepositoryDTO Repository { get; set; }

    /// <summary>
    /// A hashtable of the updated repository properties.
    /// </summary>
    [Parameter( Mandatory = true, HelpMessage = "A hashtable of the updated repository properties." )]
    [ValidateNotNullOrEmpty]
    public Hashtable RepositoryProperties { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "Update-SourceRepository"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IRepositoryService service )
    {
      try
      {
        // Update the repository
        Repository.PlugIn = new PlugInDTO( Repository.PlugIn.Name, ContinuaCmdlet.ConvertHashTable( RepositoryProperties ) );
        // By this point the caller's Repository object already holds the new PlugIn, even if this
        // update call then throws.
        RepositoryDTO updatedRepository = service.UpdateRepository( Repository );

        // The name comes from the service's returned repository, not from the object that was
        // passed in.
        WriteVerbose( string.Format( "Updated '{0}' repository", updatedRepository.Name ) );
        WriteObject( updatedRepository );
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
