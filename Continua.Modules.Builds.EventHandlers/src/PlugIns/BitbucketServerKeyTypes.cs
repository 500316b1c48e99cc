/*
 * Scopes for a Bitbucket Server key: per build, per configuration, per project or custom, with
 * Description texts for display.
 */
using System.ComponentModel;

namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    public enum BitbucketServerKeyTypes
    {
        [Description("Unique to this build")]
        PerBuild,
        [Description("Unique to the configuration")]
        PerConfiguration,
        [Description("Unique to the project")]
        PerProject,
        [Description("Custom key")]
        Custom
    }
}
