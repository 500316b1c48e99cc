/*
 * Keeps one runspace open for the session's life and gives each Run a new PowerShell instance on
 * it, so imported modules and variables such as $c carry over between scripts. Each Run collects
 * output, errors and warnings into a Result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Continua.Tests
{
    /// <summary>
    /// A PowerShell runspace with the built modules imported, as a user's session has it: the
    /// Continua.Powershell module, and with importBuildModule the Continua.Powershell.Build module beside it.
    /// </summary>
    public sealed class PowerShellSession : IDisposable
    {
        private readonly Runspace _runspace;

        public PowerShellSession(bool importBuildModule = false)
        {
            // CreateDefault2 loads only the core commands; the modules are then imported into this
            // runspace.
            _runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2());
            _runspace.Open();
            var import = Run($"Import-Module '{Paths.Output("Continua.Powershell", "Continua.Powershell.dll")}'"
                + (importBuildModule ? $"; Import-Module '{Paths.Output("Continua.Powershell.Build", "Continua.Powershell.Build.dll")}'" : ""));
            // A failed import throws, so no test runs against a session without the cmdlets.
            if (import.Errors.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, import.Errors));
        }

        public Result Run(string script)
        {
            using (var shell = PowerShell.Create())
            {
                shell.Runspace = _runspace;
                shell.AddScript(script);
                var result = new Result();
                try
                {
                    // BaseObject unwraps each PSObject to its underlying value; a terminating
                    // error throws from Invoke and leaves Output empty, and its message becomes
                    // the first entry of Errors.
                    result.Output = shell.Invoke().Select(o => o?.BaseObject).ToList();
                }
                catch (RuntimeException e)
                {
                    result.Errors.Add(e.Message);
                }
                // Non-terminating errors and warnings are read from the streams afterwards,
                // keeping only their messages.
                result.Errors.AddRange(shell.Streams.Error.Select(e => e.Exception.Message));
                result.Warnings.AddRange(shell.Streams.Warning.Select(w => w.Message));
                return result;
            }
        }

        public void Dispose()
        {
            _runspace.Dispose();
        }

        public class Result
        {
            public List<object> Output { get; set; } = new List<object>();
            public List<string> Errors { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();

            /// <summary>
            /// OfType also drops nulls.
            /// </summary>
            public List<T> Objects<T>() => Output.OfType<T>().ToList();
        }
    }
}
