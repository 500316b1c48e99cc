using System;
using System.Linq;
using System.Management.Automation;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Cmdlets.Membership
{
    /// <summary>
    /// This cmdlet creates a new role on the server.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "Role")]
    public class NewRole : ServiceCmdlet<IMembershipService>
    {
        /// <summary>
        /// Creates a role after checking that no existing role has the same name under a
        /// current-culture, case-insensitive comparison.
        /// </summary>
        public override string CmdletName
        {
            get { return "New-Role"; }
        }

        /// <summary>
        /// The name of the new role
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, HelpMessage = "The name of the new role")]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        /// <summary>
        /// The description of the new role
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Description { get; set; }

        /// <summary>
        /// Create the role on the server after the user has confirmed. 
        /// </summary>
        /// <param name="service"></param>
        protected override void ExecuteService(IMembershipService service)
        {
            var role = new RoleDTO();
            role.Name = Name;
            // A missing description is sent as an empty string rather than null.
            role.Description = Description != null ? Description : string.Empty;

            try
            {
                // Search for the existing role first
                if (service.GetRoles().Any(x => string.Compare(x.Name, Name, StringComparison.CurrentCultureIgnoreCase) == 0))
                {
                    var errormessage = string.Format("A role with the name '{0}' already exists", Name);

                    // A duplicate name is reported as an error and nothing is created.
                    var record = new ErrorRecord(new ContinuaCmdletException(errormessage, CmdletName), "-1",
                                                 ErrorCategory.InvalidResult, null);
                    WriteError(record);
                    return;
                }

                // Otherwise, create the new role
                service.CreateRole(role);
                // The role is read back by name so that the output reflects what the server
                // stored.
                var newrole = service.GetRoleByName(Name);

                WriteVerbose(string.Format("Created new role '{0}'", newrole.Name));
                WriteObject(newrole);
            }
            catch (Exception ex)
            {
                // Errors from the lookup, creation or read-back become non-terminating errors.
                var record = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(record);
            }
        }
    }
}
