/*
 * Registers the snap-in with PowerShell under the name IxdarelBuildSnapin. RunInstaller lets
 * installutil register it, and the three overrides supply only its name, vendor and description.
 */
using System.ComponentModel;
using System.Management.Automation;

namespace Ixdarel.Powershell.Build
{
    [RunInstaller(true)]
    public class IxdarelBuildSnapin : PSSnapIn
    {
        public override string Name
        {
            get { return "IxdarelBuildSnapin"; }
        }

        public override string Vendor
        {
            get { return "Ixdarel"; }
        }

        public override string Description
        {
            get { return "PowerShell Snapin for Powershell.Build Project."; }
        }
    }
}
