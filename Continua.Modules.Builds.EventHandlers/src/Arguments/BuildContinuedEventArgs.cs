/*
 * Arguments raised after a build continues, carrying the build id and the related stage name;
 * CurrentResult remains Unknown.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BuildContinuedEventArgs : BuildEventArgs, IBuildContinuedEventArgs
    {
        public BuildContinuedEventArgs(int buildId, string relatedStageName)
            : base(buildId)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
