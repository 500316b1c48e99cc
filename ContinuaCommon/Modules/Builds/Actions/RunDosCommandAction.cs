using Continua.Modules.Builds.API.Actions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Runs a command line or batch file on the agent and checks its exit code.
    /// </summary>
    public class RunDosCommandAction : Action
    {
        public string Command { get; set; }
        public string WorkingDirectory { get; set; }
        public bool WaitForCommandCompletion { get; set; }
        public bool LogCommandOutput { get; set; }
        public bool CheckExitCode { get; set; }
        public ExitCodeEqualityOperator ExitCodeOperator { get; set; }
        public int ExpectedExitCode { get; set; }
    }
}
