using System.Management.Automation;

namespace Continua.Powershell.Cmdlets
{
    /// <summary>
    /// Base for cmdlets that need one service from the piped connection; ProcessRecord runs once
    /// per piped connection.
    /// </summary>
    public abstract class ServiceCmdlet<TService> : ContinuaCmdlet
        where TService : class
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public ContinuaConnection Connection { get; set; }

        protected override void ProcessRecord()
        {
            Connection.Connect<TService>(ExecuteService);
        }

        protected abstract void ExecuteService(TService service);
    }
}
