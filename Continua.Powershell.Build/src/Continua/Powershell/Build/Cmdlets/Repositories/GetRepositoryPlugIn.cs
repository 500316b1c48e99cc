/*
 * Fetches every repository plug-in description from the repository service and narrows the list by
 * optional case-insensitive wildcard patterns on name and category. Each filter runs only when its
 * parameter is given. The two filters run one after the other, so supplying both keeps only
 * plug-ins that match both. The result is written enumerated, and failures become error records.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Collections.Generic;

using Continua.API.PlugIns;
using Continua.Powershell.Cmdlets;

using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Repositories
{
  /// <summary>
  /// Retrieves the repository <see cref="PlugInDescription"/>s
  /// </summary>
  [Cmdlet( VerbsCommon.Get, "RepositoryPlugIn" )]
  public class GetRepositoryPlugIn : ServiceCmdlet<IRepositoryService>
  {
    #region Parameters
    /// <summary>
    /// Optional. The name of the Repository PlugIn to retrieve. Supports wildcards.
    /// </summary>
    [Parameter( HelpMessage = "Optional. The name of the Repository PlugIn to retrieve. Supports wildcards." )]
    [ValidateNotNullOrEmpty]
    public string Name { get; set; }

    /// <summary>
    /// Optional. The category of the Repository PlugIn to retrieve. Supports wildcards.
    /// </summary>
    [Parameter( HelpMessage = "Optional. The category of the Repository PlugIn to retrieve. Supports wildcards." )]
    [ValidateNotNullOrEmpty]
    public string Category { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "Get-RepositoryPlugIn"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IRepositoryService service )
    {
      try
      {
        // The full list is fetched every time; all filtering happens afterwards inside the cmdlet.
        IList<PlugInDescription> repositoryPlugIns = service.GetPlugIns();

        if ( !string.IsNullOrEmpty( Name ) )
        {
          WriteVerbose( string.Format( "Filtering repository plugins by name '{0}'", Name ) );
          // With IgnoreCase, a Name of "git*" matches both "Git" and "GitHub"; a pattern with no
          // wildcard characters must match the whole name.
          var namePattern = new WildcardPattern( Name, WildcardOptions.IgnoreCase );
          // ToList turns the filtered result into a new list and assigns it back, so the category
          // filter below works on the name-filtered plug-ins.
          repositoryPlugIns = repositoryPlugIns.Where( plugin => namePattern.IsMatch( plugin.Name ) ).ToList();
        }

        if ( !string.IsNullOrEmpty( Category ) )
        {
          WriteVerbose( string.Format( "Filtering repository plugins by category '{0}'", Category ) );
          // Category is matched the same way as Name, against each plug-in's Category value.
          var categoryPattern = new WildcardPattern( Category, WildcardOptions.IgnoreCase );
          repositoryPlugIns = repositoryPlugIns.Where( plugin => categoryPattern.IsMatch( plugin.Category ) ).ToList();
        }

        // Passing true writes each plug-in description separately; nothing is written if the
        // filters removed everything.
        WriteObject( repositoryPlugIns, true );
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
