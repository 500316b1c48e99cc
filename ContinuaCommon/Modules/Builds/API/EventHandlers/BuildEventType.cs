using System;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// The build and stage events a handler can run on.
    /// </summary>
    public interface IBuildEventType
    {
    }

    [Serializable]
    public class BuildEventType : IBuildEventType
    {
        public static BuildEventType OnBuildCreated { get; } = new BuildEventType("On Build Created");

        private BuildEventType(string displayName)
        {
            DisplayName = displayName;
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
