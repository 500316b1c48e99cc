/*
 * Changes an issue connector's server URL and regex, optionally renaming it, with one call to
 * IIssueService.UpdateIssueConnector, then writes the returned DTO. Two parameter sets pick the
 * mode: Update names the connector with -Name, and Rename uses -OldName and -NewName. Both sets
 * require -ServerURL and -Regex, so a rename always resends them. Any exception is reported as a
 * non-terminating error.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Powershell.Cmdlets;
using System;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Issues
{
    /// <summary>
    /// Update is the default set, so a call that gives only -ServerURL and -Regex binds to Update
    /// and asks for -Name.
    /// </summary>
    [Cmdlet(VerbsData.Update, "IssueConnector", DefaultParameterSetName = ParamSet_Update)]
    public class UpdateIssueConnector : ServiceCmdlet<IIssueService>
    {
        private const string ParamSet_Update = "Update";
        private const string ParamSet_Rename = "Rename";

        public override string CmdletName
        {
            get
            {
                return "Update-IssueConnector";
            }
        }

        [Parameter(ParameterSetName = ParamSet_Update, Mandatory = true, HelpMessage = "The name of the issue connector to be updated.")]
        [ValidateNotNullOrEmpty()]
        public string Name { get; set; }

        [Parameter(ParameterSetName = ParamSet_Rename, Mandatory = true, HelpMessage = "The old name of the issue connector to be renamed.")]
        [ValidateNotNullOrEmpty()]
        public string OldName { get; set; }

        [Parameter(ParameterSetName = ParamSet_Rename, Mandatory = true, HelpMessage = "The new name of the issue connector to be renamed.")]
        [ValidateNotNullOrEmpty()]
        public string NewName { get; set; } 

        /// <summary>
        /// Declared in both sets so the value is mandatory whichever set binds; the same applies to
        /// Regex.
        /// </summary>
        [Parameter(ParameterSetName = ParamSet_Update, Mandatory = true, HelpMessage = "The server url of the issue connector.")]
        [Parameter(ParameterSetName = ParamSet_Rename, Mandatory = true, HelpMessage = "The server url of the issue connector.")]
        [ValidateNotNullOrEmpty()]
        public string ServerURL { get; set; }

        [Parameter(ParameterSetName = ParamSet_Update, Mandatory = true, HelpMessage = "The regex for the issue connector.")]
        [Parameter(ParameterSetName = ParamSet_Rename, Mandatory = true, HelpMessage = "The regex for the issue connector.")]
        [ValidateNotNullOrEmpty()]
        public string Regex { get; set; }

        protected override void ExecuteService(IIssueService service)
        {
            // Under the Update set, NewName stays null and the request carries it as null.
            try
            {
                // Under the Rename set the request names the connector by OldName and carries NewName.
                var issueConnector = new IssueConnectorDTO()
                {
                    Name = Name ?? OldName,
                    NewName = NewName,
                    ServerURL = ServerURL,
                    Regex = Regex
                };

                // Replaced by the service's result, so the verbose message and the output show the
                // connector as the service returns it.
                issueConnector = service.UpdateIssueConnector(issueConnector);
                WriteVerbose(string.Format("Updated '{0}' issue connector", issueConnector.Name));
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
