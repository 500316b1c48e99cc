namespace Continua.Modules.Builds.EventHandlers.PlugIns.OctopusDeploy
{
    /// <summary>
    /// Represents the state of an Octopus deployment task.
    /// </summary>
    public enum TaskState
    {

        /// <summary>
        /// The task has been queued, but has not yet started executing.
        /// </summary>
        Queued = 1,
        /// <summary>
        /// The task is currently running.
        /// </summary>
        Executing = 2,
        /// <summary>
        /// The task failed and did not complete successfully.
        /// </summary>
        Failed = 3,
        /// <summary>
        /// The task was cancelled, either manually or because of another failure.
        /// </summary>
        Cancelled = 4,
        /// <summary>
        /// The task was cancelled because it ran for too long without any updates.
        /// </summary>
        TimedOut = 5,
        /// <summary>
        /// The task completed successfully.
        /// </summary>
        Success = 6,
        /// <summary>
        /// The task is in the process of cancelling, because it or another task failed.
        /// </summary>
        Cancelling = 8

    }
}
