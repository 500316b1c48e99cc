namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// How a command's exit code is compared with the expected one.
    /// </summary>
    public enum ExitCodeEqualityOperator
    {
        Equal
    }
}
