/*
 * Lists repository user mappings, optionally narrowed by case-insensitive wildcard patterns on the
 * mapped user name and on the repository name. Neither parameter is mandatory or validated, so a
 * null or empty value simply skips its filter. The mappings are fetched once, and the filters are
 * chained as deferred Where clauses. Those clauses run only when WriteObject enumerates the
 * result.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management.Automation;

using Continua.Powershell.Cmdlets;

using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Repositories
{
  /// <summary>
  /// Retrieves the repository user <see cref="RepositoryUserMapDTO"/>s
  /// </summary>
  [Cmdlet( VerbsCommon.Get, "RepositoryUserMapping" )]
  public class GetRepositoryUserMapping : ServiceCmdlet<IRepositoryService>
  {
    #region Parameters
    /// <summary>
    /// The User Name associated with the repository user map.
    /// </summary>
    [Parameter( HelpMessage = "UserName" )]
    public string UserName { get; set; }
    
    /// <summary>
    /// The Repository Name associated with the repository user map.
    /// </summary>
    [Parameter( HelpMessage = "RepositoryName" )]
    public string RepositoryName { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "Get-RepositoryUserMapping"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IRepositoryService service )
    {
      try
      {
        // ToList runs the service query at this point; the Where clauses added below are deferred.
        IEnumerable<RepositoryUserMapDTO> repositoryUserMaps = service.GetRepositoryUserMaps().ToList();
        
        if ( !string.IsNullOrEmpty( UserName ) )
        {
          WriteVerbose( string.Format( "Filtering user mappings by user name '{0}'", UserName ) );
          var namePattern = new WildcardPattern( UserName, WildcardOptions.IgnoreCase );
          // This predicate runs only while WriteObject enumerates below, which is still inside the
          // try block, so exceptions from it reach the catch.
          repositoryUserMaps = repositoryUserMaps.Where( mapping => namePattern.IsMatch( mapping.Username ) );
        }

        if ( !string.IsNullOrEmpty( RepositoryName ) )
        {
          WriteVerbose( string.Format( "Filtering user mappings by repository name '{0}'", RepositoryName ) );
          var repositoryPattern = new WildcardPattern( RepositoryName, WildcardOptions.IgnoreCase );
          // The match uses the name held in each mapping's Repository reference; with both
          // filters, a mapping must pass both.
          repositoryUserMaps = repositoryUserMaps.Where( mapping => repositoryPattern.IsMatch( mapping.Repository.Name ) );
        }

        // Enumerating here evaluates the chained filters and writes each remaining mapping as a
        // separate object.
        WriteObject( repositoryUserMaps, true );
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
