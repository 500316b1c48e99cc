/*
 * Base for stage event arguments, adding the stage definition edit id, the first and last stage
 * flags and the agent host name to the build fields.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.Enums;
using System;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    // Stage related
    public class StageEventArgs : BuildEventArgs, IStageEventArgs
    {
        /// <summary>
        /// Leaves CurrentResult at Unknown; the start, sending and before-start arguments use this
        /// constructor.
        /// </summary>
        public StageEventArgs(int buildId, Guid stageDefinitionEditId, bool isFirstStage, bool isLastStage, string agentHostName)
            : base(buildId)
        {
            StageDefinitionEditId = stageDefinitionEditId;
            AgentHostName = agentHostName;
            IsFirstStage = isFirstStage;
            IsLastStage = isLastStage;
        }

        /// <summary>
        /// Makes the same assignments but passes currentResult to the base, as
        /// StageCompletedEventArgs does.
        /// </summary>
        public StageEventArgs(int buildId, Guid stageDefinitionEditId, bool isFirstStage, bool isLastStage, string agentHostName, Result currentResult)
            : base(buildId, currentResult)
        {
            StageDefinitionEditId = stageDefinitionEditId;
            AgentHostName = agentHostName;
            IsFirstStage = isFirstStage;
            IsLastStage = isLastStage;
        }

        public Guid StageDefinitionEditId { get; set; }
        public bool IsFirstStage { get; set; }
        public bool IsLastStage { get; set; }
        /// <summary>
        /// Null for BeforeStageStartEventArgs, which passes null for it.
        /// </summary>
        public string AgentHostName { get; set; }
    }
}
