/*
 * Registers a PowerShell snap-in that reports a fixed name, vendor and description.
 * RunInstaller(true) lets .NET installer tooling find this class when the assembly is installed.
 */
using System.ComponentModel;
using System.Management.Automation;

namespace Continua.Powershell
{
    [RunInstaller(true)]
    public class ContinuaSnapin : PSSnapIn
    {
        public ContinuaSnapin()
            : base()
        {
        }

        public override string Name
        {
            get { return "ContinuaSnapin"; }
        }

        public override string Vendor
        {
            get { return "Continua"; }
        }

        public override string Description
        {
            get { return "This is a PowerShell snap-in that includes the get-proc cmdlet."; }
        }
    }
}
