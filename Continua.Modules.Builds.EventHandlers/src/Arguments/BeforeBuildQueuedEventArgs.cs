/*
 * Arguments for the before-queued event, holding only the build id; CurrentResult stays
 * Result.Unknown and RelatedStageName stays null.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BeforeBuildQueuedEventArgs : BuildEventArgs, IBeforeBuildQueuedEventArgs
    {
        public BeforeBuildQueuedEventArgs(int buildId)
            : base(buildId)
        {

        }
    }
}
