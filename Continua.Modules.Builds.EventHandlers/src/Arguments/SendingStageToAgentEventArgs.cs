/*
 * Arguments raised as a stage is sent to an agent, adding the agent host name and the related
 * stage name.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using System;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class SendingStageToAgentEventArgs : StageEventArgs, ISendingStageToAgentEventArgs
    {
        /// <summary>
        /// agentHostName comes before relatedStageName; both are strings, so swapped arguments
        /// still compile.
        /// </summary>
        public SendingStageToAgentEventArgs(int buildId, Guid stageDefinitionEditId, bool isFirstStage, bool isLastStage, string agentHostName, string relatedStageName)
            : base(buildId, stageDefinitionEditId, isFirstStage, isLastStage, agentHostName)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
