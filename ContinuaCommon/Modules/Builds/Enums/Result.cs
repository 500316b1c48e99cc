namespace Continua.Modules.Builds.Enums
{
    /// <summary>
    /// The outcome of a build, a stage or a build event handler.
    /// </summary>
    public enum Result
    {
        Unknown,
        Successful,
        Failed,
        Canceled
    }
}
