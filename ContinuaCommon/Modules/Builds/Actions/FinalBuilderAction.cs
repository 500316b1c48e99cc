using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Runs a build project file on the agent, with the install found by the property collector
    /// PropertyNamespace and the project variables set from Variables (Name=Value).
    /// </summary>
    public class FinalBuilderAction : Action
    {
        public string ProjectFile { get; set; }
        public string PropertyNamespace { get; set; }
        public string[] Variables { get; set; }
    }
}
