/*
 * Argument contracts handed to build event handlers. Every build event exposes the build id,
 * current result and related stage name. Stage events add the stage definition, the stage's
 * position and the agent host. The empty interfaces give each event a type of its own.
 */
using System;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.API.EventHandlers.Arguments
{
    public interface IBuildEventArgs
    {
        int BuildId { get; }
        Result CurrentResult { get; }
        string RelatedStageName { get; }
    }

    public interface IStageEventArgs : IBuildEventArgs
    {
        /// <summary>
        /// Stage definition id as edited, which a handler can compare with the stage it is limited
        /// to.
        /// </summary>
        Guid StageDefinitionEditId { get; }
        /// <summary>
        /// IsFirstStage and IsLastStage let a handler act only at either end of the stage sequence.
        /// </summary>
        bool IsFirstStage { get; }
        bool IsLastStage { get; }
        string AgentHostName { get; }
    }

    /// <summary>
    /// Marker interfaces with no members; a handler can test the argument's type to tell which
    /// event it is running for.
    /// </summary>
    public interface IBeforeBuildQueuedEventArgs : IBuildEventArgs { }
    public interface IBuildCreatedEventArgs : IBuildEventArgs { }
    public interface IBeforeBuildStartEventArgs : IBuildEventArgs { }
    public interface IBuildStartedEventArgs : IBuildEventArgs { }
    public interface IBuildPendingPromotionEventArgs : IBuildEventArgs { }
    public interface IBeforeBuildContinueEventArgs : IBuildEventArgs { }
    public interface IBuildContinuedEventArgs : IBuildEventArgs { }
    public interface IBuildStoppingEventArgs : IBuildEventArgs { }
    public interface IBuildCompletedEventArgs : IBuildEventArgs { }
    public interface IBeforeStageStartEventArgs : IStageEventArgs { }
    public interface ISendingStageToAgentEventArgs : IStageEventArgs { }
    public interface IStageStartedEventArgs : IStageEventArgs { }
    public interface IStageCompletedEventArgs : IStageEventArgs { }
}
