/*
 * Arguments raised when a stage starts on an agent, carrying the stage details, agent host name
 * and related stage name.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using System;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class StageStartedEventArgs : StageEventArgs, IStageStartedEventArgs
    {
        /// <summary>
        /// CurrentResult stays Unknown through this base constructor.
        /// </summary>
        public StageStartedEventArgs(int buildId, Guid stageDefinitionEditId, bool isFirstStage, bool isLastStage, string agentHostName, string relatedStageName)
            : base(buildId, stageDefinitionEditId, isFirstStage, isLastStage, agentHostName)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
