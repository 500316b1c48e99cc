/*
 * Defines three build states: in progress, successful and failed.
 */
namespace Continua.Modules.Builds.EventHandlers.Enums {
    public enum BitBucketServerBuildStatus {
        /// <summary>
        /// First member, so it has value zero and is the default.
        /// </summary>
        InProgress,
        Successful,
        Failed
    }
}
