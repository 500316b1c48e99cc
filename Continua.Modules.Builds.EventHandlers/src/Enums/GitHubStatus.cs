/*
 * Commit status states for GitHub: pending, success, error and failure.
 */
namespace Continua.Modules.Builds.EventHandlers.Enums
{
    public enum GitHubStatus
    {
        Pending,
        Success,
        Error,
        Failure
    }
}
