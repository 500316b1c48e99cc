/*
 * Three-service version of the two-service base: for every pipeline record, ProcessRecord asks the
 * piped Connection to open all three service types and passes them to ExecuteService, where
 * subclasses do their work. Subclasses must also name themselves through CmdletName.
 */
using Continua.Powershell.Cmdlets;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets
{
    public abstract class ThreeServiceCmdlet<TService1, TService2, TService3> : ContinuaCmdlet
        where TService1 : class
        where TService2 : class
        where TService3 : class
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public ContinuaConnection Connection { get; set; }

        protected override void ProcessRecord()
        {
            Connection.Connect<TService1, TService2, TService3>(ExecuteService);
        }

        protected abstract void ExecuteService(TService1 service1, TService2 service2, TService3 service3);
        public abstract override string CmdletName { get; }
    }
}
