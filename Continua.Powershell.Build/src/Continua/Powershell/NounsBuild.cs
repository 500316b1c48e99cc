namespace Continua.Powershell
{
    /// <summary>
    /// Cmdlet nouns of the build cmdlets, kept as constants beside VerbsContinua.
    /// </summary>
    public static class NounsBuild
    {
        public const string Agent = "Agent";
        public const string RegisteredAgent = "RegisteredAgent";
        public const string Configuration = "Configuration";
        public const string Build = "Build";
    }
}
