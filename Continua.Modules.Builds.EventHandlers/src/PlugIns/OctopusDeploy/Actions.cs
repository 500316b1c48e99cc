/*
 * Octopus Deploy operations to choose from: create, deploy or promote.
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy
{
    public enum Actions
    {
        Create,
        Deploy,
        Promote
    }
}
