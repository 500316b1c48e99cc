using Ixdarel.Powershell.Cmdlets;
using System.Management.Automation;

namespace Ixdarel.Powershell.Build.Cmdlets
{
    /// <summary>
    /// Base for cmdlets that need two services from one connection; ProcessRecord runs once per
    /// piped connection.
    /// </summary>
    public abstract class MultipleServiceCmdlet<TService1, TService2> : IxdarelCmdlet
        where TService1 : class
        where TService2 : class
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public IxdarelConnection Connection { get; set; }

        protected override void ProcessRecord()
        {
            // Connect supplies both service instances to ExecuteService.
            Connection.Connect<TService1, TService2>(ExecuteService);
        }

        protected abstract void ExecuteService(TService1 service1, TService2 service2);
        public abstract string CmdletName { get; }
    }
}
