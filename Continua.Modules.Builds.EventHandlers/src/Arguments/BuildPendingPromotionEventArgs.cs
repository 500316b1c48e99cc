/*
 * Arguments raised when a build awaits promotion, carrying the build id and the stage name the
 * promotion relates to.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BuildPendingPromotionEventArgs : BuildEventArgs, IBuildPendingPromotionEventArgs
    {
        public BuildPendingPromotionEventArgs(int buildId, string relatedStageName)
            : base(buildId)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
