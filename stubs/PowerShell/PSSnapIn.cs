// Stand-in for System.Management.Automation.PSSnapIn, which PowerShell 7 removed: it lets the
// snap-in classes compile. PowerShell 7 registers the cmdlets through Import-Module instead.
namespace System.Management.Automation
{
    public abstract class PSSnapIn
    {
        public abstract string Name { get; }
        public abstract string Vendor { get; }
        public abstract string Description { get; }
    }
}
