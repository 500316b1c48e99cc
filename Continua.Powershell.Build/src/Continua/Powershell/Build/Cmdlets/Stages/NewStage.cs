/*
 * Appends a new stage to a build configuration through the configuration service. The target
 * configuration is the Config object if given, otherwise the first configuration whose name equals
 * ConfigName exactly. The new stage gets fixed default rule texts, automatic promotion, the
 * enabled state and a gate requiring zero failed unit tests. It is placed after all existing
 * stages. The full stage list, existing stages plus the new one, goes to UpdateStagesForConfig in
 * one call, and the locally built stage is written out.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management.Automation;

using Continua.Powershell.Cmdlets;

using Continua.Common.Expressions;
using Continua.Common.Expressions.DataTransferObjects;

using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Build.Cmdlets.Stages
{
  /// <summary>
  /// Creates a new <see cref="StageDefinitionDTO"/>.
  /// </summary>
  [Cmdlet( VerbsCommon.New, "Stage" )]
  public class NewStage : ServiceCmdlet<IConfigurationService>
  {
    #region Parameters
    /// <summary>
    /// The name of the new stage.
    /// </summary>
    [Parameter( Position = 0, Mandatory = true, HelpMessage = "The name of the new stage." )]
    [ValidateNotNullOrEmpty]
    public string Name { get; set; }

    /// <summary>
    /// The Config Object to add the stage to.
    /// </summary>
    [Parameter( Position = 1, HelpMessage = "The Config Object to add the stage to." )]
    [ValidateNotNullOrEmpty]
    public ConfigurationDTO Config { get; set; }

    /// <summary>
    /// The name of the configuration.
    /// </summary>
    [Parameter( HelpMessage = "The name of the configuration." )]
    [ValidateNotNullOrEmpty]
    public string ConfigName { get; set; }

    /// <summary>
    /// The description of the new stage.
    /// </summary>
    [Parameter( Position = 2, Mandatory = true, HelpMessage = "The description of the new stage." )]
    [ValidateNotNullOrEmpty]
    public string Description { get; set; }

    /// <summary>
    /// A hashtable of the stage actions
    /// </summary>
    [Parameter( HelpMessage = "A hashtable of the stage actions" )]
    [ValidateNotNullOrEmpty]
    public string StageActions { get; set; }
    #endregion

    #region CmdletName property
    /// <see cref="ContinuaCmdlet.CmdletName"/>
    public override string CmdletName
    {
      get { return "New-Stage"; }
    }
    #endregion

    #region Execute method
    /// <see cref="ServiceCmdlet{T}.ExecuteService"/>
    protected override void ExecuteService( IConfigurationService service )
    {
      try
      {
        // Without the Config object the configuration is looked up by ConfigName.
        var config = Config ?? service.GetConfigurations().FirstOrDefault( x => x.Name == ConfigName );
        // When neither Config nor a matching ConfigName resolves a configuration, this exception
        // is caught below and reported as an error record.
        if ( config == null )
        {
          throw new ContinuaCmdletException( String.Format( "Configuration '{0}' does not exist", ConfigName ), CmdletName );
        }
        var newStageDto = new StageDefinitionDTO( Name, Description, null );
        // The order equals the number of existing stages, so the new stage goes last; with 3
        // existing stages it gets order 3.
        newStageDto.StageOrder = config.Stages.Count;
        // Actions are set only for a non-empty StageActions; otherwise they keep whatever the
        // constructor set.
        if ( !String.IsNullOrEmpty( StageActions ) )
        {
          newStageDto.Actions = StageActions;
        }

        // This rule text and the two workspace rule texts below are fixed defaults for every new
        // stage; no parameter changes them.
        newStageDto.ArtifactRules = "#Artifact rules\n#---------------------------------------------------\n#Register all variables as artifacts\n# nunit | Output\\**.xml\n\n#---------------------------------------------------\n";
        newStageDto.AutomaticallyPromote = true;
        newStageDto.Enabled = true;
        newStageDto.WorkspaceRepositoryRules = "#Source rules\n#---------------------------------------------------\n#export all source to agent workspace\n$Source$ >> Source\n\n#---------------------------------------------------\n";
        newStageDto.WorkspaceRules = "#Server to agent rules\n#---------------------------------------------------\n#copy output from previous stages to agent\n/Output/** >> /Output\n\n#---------------------------------------------------\n#Agent to server rules\n#---------------------------------------------------\n#copy output from the agent to the server\n/ < /Output**\n\n#---------------------------------------------------\n";

        // The stage gets a single gate: the stage's failed unit test metric must equal "0".
        newStageDto.GateConditions = new List<ExpressionDTO>();
        ExpressionDTO exp = new ExpressionDTO();
        exp.Left = "$Stage.Metrics.UnitTests.Failed$";
        exp.Operator = Operator.Equal;
        exp.Right = "0";
        newStageDto.GateConditions.Add(exp);

        // UpdateStagesForConfig receives the complete stage list, so the existing stages must be
        // included along with the new one.
        var allStages = new List<StageDefinitionDTO>();
        foreach ( var stage in config.Stages )
        {
          allStages.Add( stage );
          // Existing stages with an empty Actions string are set to null before sending; this
          // changes the stage objects inside config, including a passed-in Config.
          if (String.IsNullOrEmpty(stage.Actions))
          {
            stage.Actions = null;
          }
        }
        // The new stage is added last, matching the StageOrder set above.
        allStages.Add(newStageDto);

        service.UpdateStagesForConfig(config.Id, allStages.ToArray());

        // This writes the locally built DTO, not a service result, so it does not show any values
        // the service assigns on save.
        WriteObject( newStageDto );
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
