/*
 * Creates an issue connector from a name, a server URL template and a regex, and writes the
 * created DTO to the pipeline. The URL must contain the literal {id} tag; without it the cmdlet
 * writes a warning and stops before calling the service. Service failures become non-terminating
 * error records.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Powershell.Cmdlets;
using System;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Issues
{
    [Cmdlet(VerbsCommon.New, "IssueConnector")]
    public class NewIssueConnector : ServiceCmdlet<IIssueService>
    {
        public override string CmdletName
        {
            get
            {
                return "New-IssueConnector";
            }
        }

        [Parameter(Mandatory = true, HelpMessage = "The name of the new issue connector.")]
        [ValidateNotNullOrEmpty()]
        public string Name { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "The server url of the issue tracking system.")]
        [ValidateNotNullOrEmpty()]
        public string ServerURL { get; set; }

        [Parameter(Mandatory = true, HelpMessage = "The regex to be used for matching issues.")]
        [ValidateNotNullOrEmpty()]
        public string Regex { get; set; }

        protected override void ExecuteService(IIssueService service)
        {
            try
            {
                // Contains is case-sensitive, so a URL containing "{ID}" fails this check.
                if (!ServerURL.Contains("{id}")) {
                    WriteWarning("ServerUrl must contain the {id} tag.");
                    // Only a warning is written here, not an error record, and no object is
                    // output.
                    return;
                }

                var request = new IssueConnectorDTO()
                {
                    Name = Name,
                    ServerURL = ServerURL,
                    Regex = Regex
                };

                // The DTO returned by the service is written rather than the request.
                var issueConnector = service.CreateIssueConnector(request);
                WriteVerbose(string.Format("Created new issue connector '{0}'", Name));
                WriteObject(issueConnector);
            }
            catch (Exception ex)
            {
                ErrorRecord r = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(r);
            }
        }
    }
}
