/*
 * Retrieves source repositories by building RepositoryFetchOptions from the active parameter set
 * and passing them to the repository service. With no set-specific parameter, the Any set fetches
 * all repositories. Project fetches that project's repositories together with the global ones, and
 * GlobalRepositories fetches only global ones. The optional Name filter then removes non-matching
 * entries in every set. Results are written one repository at a time, and failures become error
 * records.
 */
using System;
using System.Linq;
using System.Management.Automation;

using Continua.Powershell.Cmdlets;

using Continua.Common.Services.DataTransferObjects;

using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Repositories
{
  /// <summary>
  /// Retrieves the source <see cref="RepositoryDTO"/>s matching the provided parameters.
  /// </summary>
  [Cmdlet( VerbsCommon.Get, "SourceRepository", DefaultParameterSetName = ParamSet_Any )]
  public class GetSourceRepository : ServiceCmdlet<IRepositoryService>
  {
    /// <summary>
    /// Any is the default set and is chosen when neither Project nor GlobalRepositories is
    /// supplied; the if chain below compares against these names.
    /// </summary>
    private const string ParamSet_Any = "Any";
    private const string ParamSet_Project = "Project";
    private const string ParamSet_Global = "Global";
    /// <summary>
    /// This field backs the GlobalRepositories switch; the fetch logic tests ParameterSetName, not
    /// this value.
    /// </summary>
    private bool _globalRepositories;

    #region Parameters
    /// <summary>
    /// The <see cref="ProjectDTO"/> of the project to get the source repository from.
    /// </summary>
    [Parameter( ParameterSetName = ParamSet_Project, Mandatory = true, HelpMessage = "The ProjectDTO of the project to get the source repository from." )]
    [ValidateNotNullOrEmpty]
    public ProjectDTO Project { get; set; }

    /// <summary>
    /// Used to specify that global repositories are retrieved.
    /// </summary>
    [Parameter( ParameterSetName = ParamSet_Global, Mandatory = true, HelpMessage = "Used to specify that global repositories are retrieved." )]
    public SwitchParameter GlobalRepositories
    {
      get { return _globalRepositories; }
      set { _globalRepositories = value; }
    }

    /// <summary>
    /// Optional. The name of the repository to retrieve. Supports wildcards.
    /// </summary>
    [Parameter( HelpMessage = "Optional. The name of the repository to retrieve. Supports wildcards." )]
    [ValidateNotNullOrEmpty]
    public string Name { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "Get-SourceRepository"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IRepositoryService service )
    {
      try
      {
        RepositoryFetchOptions fetchOptions = new RepositoryFetchOptions();
        if ( ParameterSetName == ParamSet_Any )
        {
          WriteVerbose( "Retrieving all repositories..." );
          
          fetchOptions.Type = RepositoryFetchOptions.FetchType.All;
        }
        else if ( ParameterSetName == ParamSet_Project )
        {
          WriteVerbose( string.Format( "Retrieving all repositories for '{0}' project...", Project.Name ) );

          // ProjectAndGlobal includes globally shared repositories alongside the project's own,
          // not only the project's repositories.
          fetchOptions.Type = RepositoryFetchOptions.FetchType.ProjectAndGlobal;
          fetchOptions.ProjectId = Project.Id;
        }
        else if ( ParameterSetName == ParamSet_Global )
        {
          WriteVerbose( string.Format( "Retrieving all global repositories..." ) );

          fetchOptions.Type = RepositoryFetchOptions.FetchType.Global;
        }

        // ToList yields a List so that RemoveAll below can filter it in place.
        var repositories = service.GetRepositories( fetchOptions, false ).ToList();

        // Filter
        if ( !string.IsNullOrEmpty( Name ) )
        {
          WriteVerbose( string.Format( "Filtering repositories that match '{0}'", Name ) );
          var namePattern = new WildcardPattern( Name, WildcardOptions.IgnoreCase );
          // RemoveAll drops non-matches in place; for example, "*api*" keeps "Web-API" and removes
          // "Docs", since case is ignored.
          repositories.RemoveAll( repo => !namePattern.IsMatch( repo.Name ) );
        }
        
        // Passing true writes each repository separately; an empty list writes nothing.
        WriteObject( repositories, true );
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
