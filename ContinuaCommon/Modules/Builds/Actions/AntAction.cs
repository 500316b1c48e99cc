using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Runs Ant on a build file with the given targets and properties (name=value).
    /// </summary>
    public class AntAction : Action
    {
        public string BuildFile { get; set; }
        public string[] AntTargets { get; set; }
        public string[] Properties { get; set; }
    }
}
