/*
 * Base for cmdlets that need two service proxies at once: for each pipeline record, the piped
 * Connection opens both services and passes them to the subclass's ExecuteService, which does the
 * cmdlet's work.
 */
using Continua.Powershell.Cmdlets;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets
{
    public abstract class MultipleServiceCmdlet<TService1, TService2> : ContinuaCmdlet
        where TService1 : class
        where TService2 : class
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public ContinuaConnection Connection { get; set; }

        protected override void ProcessRecord()
        {
            Connection.Connect<TService1, TService2>(ExecuteService);
        }

        protected abstract void ExecuteService(TService1 service1, TService2 service2);
        public abstract override string CmdletName { get; }
    }
}
