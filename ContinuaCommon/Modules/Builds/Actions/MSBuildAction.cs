using Continua.Modules.Builds.API.Actions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Runs MSBuild on a project file: targets (';'-separated), properties (name=value), the
    /// verbosity and CPU count, with the MSBuild found by the property collector PropertyNamespace
    /// (CustomProperty when that is "Custom").
    /// </summary>
    public class MSBuildAction : Action
    {
        public string ProjectFile { get; set; }
        public string Targets { get; set; }
        public string[] Properties { get; set; }
        public Verbosity Verbosity { get; set; }
        public int MaxCPUCount { get; set; }
        public string PropertyNamespace { get; set; }
        public string CustomProperty { get; set; }
    }
}
