/*
 * Arguments for a completed stage, passing the caller's Result through the six-argument
 * StageEventArgs constructor; RelatedStageName is never set here, so it stays null.
 */
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class StageCompletedEventArgs : StageEventArgs, API.EventHandlers.Arguments.IStageCompletedEventArgs
    {
        public StageCompletedEventArgs(int buildId, System.Guid stageDefinitionEditId, bool isFirstStage, bool isLastStage, string agentHostName, Result currentResult)
            : base(buildId, stageDefinitionEditId, isFirstStage, isLastStage, agentHostName, currentResult)
        {         
        }
    }
}
