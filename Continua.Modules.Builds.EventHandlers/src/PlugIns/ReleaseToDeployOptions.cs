/*
 * Ways to choose which release gets deployed; the implicit values 0 to 4 follow declaration order.
 */
namespace Continua.Modules.Builds.EventHandlers.PlugIns
{
    public enum ReleaseToDeployOptions
    {
        ReleaseCreatedByThisEventHandler,
        HighestReleaseVersionForProject,
        SpecificReleaseVersion,
        LatestReleaseCreatedByThisBuild,
        HighestReleaseVersionForProjectAndChannel
    }
}
