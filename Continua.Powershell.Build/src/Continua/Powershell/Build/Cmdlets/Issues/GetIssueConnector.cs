/*
 * Lists issue connectors from IIssueService and writes them one by one to the pipeline, optionally
 * keeping only those whose name matches a case-insensitive wildcard.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using System;
using System.Management.Automation;
using Continua.Powershell.Cmdlets;
using System.Linq;

namespace Continua.Powershell.Build.Cmdlets.Issues
{
    [Cmdlet(VerbsCommon.Get, "IssueConnector")]
    public class GetIssueConnector : ServiceCmdlet<IIssueService>
    {
        public override string CmdletName
        {
            get
            {
                return "Get-IssueConnector";
            }
        }

        [Parameter(HelpMessage = "Optional. Name of Issue Connector to return. Supports wildcards.")]
        [ValidateNotNullOrEmpty()]
        public string Name { get; set; }

        protected override void ExecuteService(IIssueService service)
        {
            try
            {
                var issueConnectors = service.GetIssueConnectors();

                // filter based on parameters
                if (! string.IsNullOrEmpty(Name))
                {
                    WriteVerbose(string.Format("Filtering issue connectors by name '{0}'", Name));
                    var namePattern = new WildcardPattern(Name, WildcardOptions.IgnoreCase);
                    // Where is deferred, so the pattern is applied while WriteObject enumerates,
                    // still inside the try. For example, -Name "bug*" keeps "Bugs Main".
                    issueConnectors = issueConnectors.Where(connector => namePattern.IsMatch(connector.Name));
                }
                // Passing true writes each connector separately instead of one collection; an
                // empty result writes nothing.
                WriteObject(issueConnectors, true);
            }
            catch (Exception ex)
            {
                ErrorRecord r = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(r);
            }
        }
    }
}
