/*
 * Arguments for the before-continue event, carrying the build id and related stage name;
 * CurrentResult stays at Result.Unknown from the base.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BeforeBuildContinueEventArgs : BuildEventArgs, IBeforeBuildContinueEventArgs
    {
        public BeforeBuildContinueEventArgs(int buildId, string relatedStageName)
            : base(buildId)
        {
            RelatedStageName = relatedStageName;
        }
    }
}
