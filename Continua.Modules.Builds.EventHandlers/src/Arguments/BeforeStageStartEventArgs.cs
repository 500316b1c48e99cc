/*
 * Arguments raised before a stage starts, with the build id, stage edit id, first and last flags
 * and related stage name.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using System;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BeforeStageStartEventArgs : StageEventArgs, IBeforeStageStartEventArgs
    {
        /// <summary>
        /// Passes null as the agent host name, so AgentHostName is always null on these arguments.
        /// </summary>
        public BeforeStageStartEventArgs(int buildId, Guid stageDefinitionEditId, string relatedStageName, bool isFirstStage, bool isLastStage)
            : base(buildId, stageDefinitionEditId, isFirstStage, isLastStage, null)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
