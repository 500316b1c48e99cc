/*
 * Defines a New-Group cmdlet that builds a group from the mandatory name and optional description,
 * then checks existing groups for a case-insensitive name match before creating it through the
 * membership service. On success it reads the group back by name and writes it to the pipeline.
 * Duplicates and service exceptions are reported as non-terminating errors rather than thrown.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Cmdlets.Membership
{
    /// <summary>
    /// This cmdlet creates a new group on the server.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "Group")]
    public class NewGroup : ServiceCmdlet<IMembershipService>
    {
        public override string CmdletName
        {
            get { return "New-Group"; }
        }

        /// <summary>
        /// The name of the new group
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, HelpMessage = "The name of the new group")]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        /// <summary>
        /// The description of the new group
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Description { get; set; }

        /// <summary>
        /// Create the group on the server after the user has confirmed. 
        /// </summary>
        /// <param name="service"></param>
        protected override void ExecuteService(IMembershipService service)
        {
            var group = new GroupDTO();
            group.Name = Name;
            // Description is optional, so a missing value is sent as an empty string instead of
            // null.
            group.Description = Description != null ? Description : string.Empty;

            try
            {
                // Passing true to string.Compare ignores case, so "Build" blocks "build"; the
                // return after WriteError keeps CreateGroup from running.
                if (service.GetGroups().Any(x => string.Compare(x.Name, Name, true) == 0))
                {
                    var errormessage = string.Format("A group with the name '{0}' already exists", Name);

                    var record = new ErrorRecord(new ContinuaCmdletException(errormessage, CmdletName), "-1",
                                                 ErrorCategory.InvalidResult, null);
                    WriteError(record);
                    return;
                }

                service.CreateGroup(group);
                // The group is read back by name so the output is the server's stored copy rather
                // than the local DTO.
                var newgroup = service.GetGroupByName(Name);

                WriteVerbose(string.Format("Created new group '{0}'", newgroup.Name));
                WriteObject(newgroup);
            }
            catch (Exception ex)
            {
                var record = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(record);
            }
        }
    }
}
