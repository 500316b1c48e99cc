/*
 * Build states reported to Bitbucket Server: in progress, successful or failed.
 */
namespace Continua.Modules.Builds.EventHandlers.Enums
{
    public enum BitbucketServerBuildStatus
    {
        InProgress,
        Successful,
        Failed
    }
}
