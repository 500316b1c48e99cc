/*
 * Arguments for the before-start event with only a build id; the result stays Unknown and the
 * related stage name stays null.
 */
using Continua.Modules.Builds.API.EventHandlers.Arguments;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    public class BeforeBuildStartEventArgs : BuildEventArgs, IBeforeBuildStartEventArgs
    {
        public BeforeBuildStartEventArgs(int buildId)
            : base(buildId)
        {

        }
    }
}
