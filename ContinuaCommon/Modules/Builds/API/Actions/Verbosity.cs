namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// How much a build tool writes to the build log (MSBuild's /verbosity levels).
    /// </summary>
    public enum Verbosity
    {
        Quiet,
        Minimal,
        Normal,
        Detailed,
        Diagnostic
    }
}
