using System;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// The build and stage events a handler can run on, one for each event-arguments type.
    /// </summary>
    public interface IBuildEventType
    {
    }

    [Serializable]
    public class BuildEventType : IBuildEventType
    {
        public static BuildEventType OnBuildCreated { get; } = new BuildEventType("On Build Created");
        public static BuildEventType OnBeforeBuildQueued { get; } = new BuildEventType("Before Build Queued");
        public static BuildEventType OnBeforeBuildStart { get; } = new BuildEventType("Before Build Start");
        public static BuildEventType OnBuildStarted { get; } = new BuildEventType("On Build Started");
        public static BuildEventType OnBeforeStageStart { get; } = new BuildEventType("Before Stage Start", isStageEvent: true);
        public static BuildEventType OnSendingStageToAgent { get; } = new BuildEventType("On Sending Stage To Agent", isStageEvent: true);
        public static BuildEventType OnStageStarted { get; } = new BuildEventType("On Stage Started", isStageEvent: true);
        public static BuildEventType OnStageCompleted { get; } = new BuildEventType("On Stage Completed", isStageEvent: true, hasStatus: true);
        public static BuildEventType OnBuildPendingPromotion { get; } = new BuildEventType("On Build Pending Promotion");
        public static BuildEventType OnBeforeBuildContinue { get; } = new BuildEventType("Before Build Continue");
        public static BuildEventType OnBeforeBuildStageRequeued { get; } = new BuildEventType("Before Build Stage Requeued");
        public static BuildEventType OnBuildContinued { get; } = new BuildEventType("On Build Continued");
        public static BuildEventType OnBuildStopping { get; } = new BuildEventType("On Build Stopping");
        public static BuildEventType OnBuildCompleted { get; } = new BuildEventType("On Build Completed", hasStatus: true);

        private BuildEventType(string displayName, bool isStageEvent = false, bool hasStatus = false)
        {
            DisplayName = displayName;
            IsStageEvent = isStageEvent;
            HasStatus = hasStatus;
        }

        public string DisplayName { get; }

        /// <summary>
        /// Runs for a stage, so a handler can be limited to one stage (tag "StageEvent").
        /// </summary>
        public bool IsStageEvent { get; }

        /// <summary>
        /// Carries the build's result, so a handler can be limited by build status (tag "HasStatus").
        /// </summary>
        public bool HasStatus { get; }
    }

    /// <summary>
    /// The build status a handler on an event with a status is limited to.
    /// </summary>
    public enum BuildEventStatusType
    {
        Any,
        Success,
        Failed
    }

    /// <summary>
    /// The server's access to the build a handler runs for.
    /// </summary>
    public interface IBuildEventBuildManager
    {
        /// <summary>
        /// Replaces the variable references and expressions in the text with their values for the
        /// build; throws QueryException for one that cannot be expanded.
        /// </summary>
        string ExpandQueryExpressionForBuild(int buildId, string expression, bool evaluate);
    }
}
