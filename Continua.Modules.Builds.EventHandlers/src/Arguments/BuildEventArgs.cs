/*
 * Mutable base for the build and stage event arguments, holding the build id, result and related
 * stage name.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BuildEventArgs : IBuildEventArgs
    {
        public BuildEventArgs()
        {
            CurrentResult = Result.Unknown;
        }

        public BuildEventArgs(int buildId)
            : this()
        {
            BuildId = buildId;
        }

        /// <summary>
        /// Chains through this(buildId), which first sets Unknown; the supplied result then
        /// overwrites it.
        /// </summary>
        public BuildEventArgs(int buildId, Result currentResult)
            : this(buildId)
        {
            CurrentResult = currentResult;
        }

        public int BuildId { get; set; }
        public Result CurrentResult { get; set; }
        /// <summary>
        /// Stays null unless a subclass constructor or a caller sets it.
        /// </summary>
        public string RelatedStageName { get; set; }
    }
}
