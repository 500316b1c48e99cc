/*
 * Arguments for the build-completed event; unlike most build arguments, they carry the caller's
 * Result instead of the default Unknown.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BuildCompletedEventArgs : BuildEventArgs, IBuildCompletedEventArgs
    {
        public BuildCompletedEventArgs(int buildId, Result currentResult)
            : base(buildId, currentResult)
        {

        }
    }
}
