using System.Management.Automation;

namespace Continua.Powershell.Cmdlets
{
    /// <summary>
    /// Base of the Continua cmdlets; CmdletName names the cmdlet in its error messages.
    /// </summary>
    public abstract class ContinuaCmdlet : PSCmdlet
    {
        public abstract string CmdletName { get; }
    }
}
