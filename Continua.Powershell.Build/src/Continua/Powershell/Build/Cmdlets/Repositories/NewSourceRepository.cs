using System;
using System.Collections;
using System.Management.Automation;

using Continua.Plugins.DTO;
using Continua.Powershell.Cmdlets;

using Continua.Common.Services.DataTransferObjects;

using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Repositories
{
  /// <summary>
  /// Creates a new <see cref="RepositoryDTO"/>.
  /// </summary>
  [Cmdlet( VerbsCommon.New, "SourceRepository" )]
  public class NewSourceRepository : ServiceCmdlet<IRepositoryService>
  {
    #region Parameters
    /// <summary>
    /// The name of the new source repository.
    /// </summary>
    [Parameter( Mandatory = true, HelpMessage = "The name of the new source repository." )]
    [ValidateNotNullOrEmpty]
    public string Name { get; set; }

    /// <summary>
    /// The name of the repository type.
    /// </summary>
    [Parameter( Mandatory = true, HelpMessage = "The name of the repository type." ) ]
    [ValidateNotNullOrEmpty]
    public string RepositoryType { get; set; }

    /// <summary>
    /// A hashtable of the repository properties.
    /// </summary>
    [Parameter( Mandatory = true, HelpMessage = "A hashtable of the repository properties." ) ]
    [ValidateNotNullOrEmpty]
    public Hashtable RepositoryProperties { get; set; }

    /// <summary>
    /// The name of the issue tracker for the repository.
    /// </summary>
    [Parameter]
    [ValidateNotNullOrEmpty]
    public string IssueTracker { get; set; }

    /// <summary>
    /// The <see cref="ProjectDTO"/> of the project to add the source repository.
    /// </summary>
    [Parameter]
    [ValidateNotNullOrEmpty]
    public ProjectDTO Project { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "New-SourceRepository"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IRepositoryService service )
    {
      try
      {
        // Create the new repository object
        PlugInDTO plugin = new PlugInDTO( RepositoryType, ContinuaCmdlet.ConvertHashTable( RepositoryProperties ) );
        // The plug-in type name and the converted properties hashtable define the repository's
        // source settings.
        var repo = new RepositoryDTO();
        repo.Name = Name;
        repo.PlugIn = plugin;
        // The issue tracker is set only when a non-empty name was passed.
        if ( !String.IsNullOrEmpty( IssueTracker ) )
        {
          repo.IssueTrackerName = IssueTracker;
        }

        // Without Project no project is attached to the repository; with it, only the project's
        // id, name and slug are copied as a reference.
        if ( Project != null ) { repo.Project = new EntityDTO(Project.Id, Project.Name, Project.Slug); }

        // Create the new repository
        repo = service.AddRepository( repo );

        // Write to the pipeline
        WriteVerbose( string.Format( "Added new source repository '{0}'", Name ) );
        // The repository returned by AddRepository is written, not the object built locally.
        WriteObject( repo );
      }
      catch ( Exception ex )
      {
        // Failures, such as the service rejecting the plug-in type or properties, become
        // non-terminating errors.
        var error = new ErrorRecord( ex, "-1", ErrorCategory.InvalidResult, null );
        WriteError( error );
      }
    }
    #endregion
  }
}
