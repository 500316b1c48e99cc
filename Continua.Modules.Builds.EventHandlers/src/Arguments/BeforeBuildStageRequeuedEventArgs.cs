/*
 * Arguments raised before a stage is requeued, carrying the build id and stage name, and exposed
 * through IBeforeBuildContinueEventArgs like the before-continue arguments.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BeforeBuildStageRequeuedEventArgs : BuildEventArgs, IBeforeBuildContinueEventArgs
    {
        public BeforeBuildStageRequeuedEventArgs(int buildId, string relatedStageName)
            : base(buildId)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
