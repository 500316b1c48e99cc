/*
 * What to do when the Octopus item already exists: fail, overwrite or ignore.
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    public enum OctopusDeployOverwriteMode
    {
        FailIfExists,
        OverwriteExisting,
        IgnoreIfExists
    }
}
