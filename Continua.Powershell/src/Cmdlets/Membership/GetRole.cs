using System;
using System.Collections.Generic;
using System.Management.Automation;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Cmdlets.Membership
{
    /// <summary>
    /// Lists roles from the membership service, either all of them or those named by RoleName and
    /// RoleList.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "Role")]
    public class GetRole : ServiceCmdlet<IMembershipService>
    {
        private bool _ignoreFailures;

        /// <summary>
        /// The name of this cmdlet
        /// </summary>
        public override string CmdletName
        {
            get { return "Get-Role"; }
        }

        /// <summary>
        /// The name of the role to get
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string RoleName { get; set; }

        /// <summary>
        /// The names of the roles to get
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string RoleList { get; set; }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public SwitchParameter IgnoreFailures
        {
            get { return _ignoreFailures; }
            set { _ignoreFailures = value; }
        }

        /// <summary>
        /// Implemented method from ServiceCMDlet method. This method gets the roles based
        /// on parameters provided to the command and then ouputs them
        /// </summary>
        /// <param name="service">A reference to the centrifuge service</param>
        protected override void ExecuteService(IMembershipService service)
        {
            try
            {
                // Both branches assign this, so it needs no initial value.
                IEnumerable<RoleDTO> roles;

                // When neither a role name nor a list is provided
                if (RoleName == null && RoleList == null)
                    roles = service.GetRoles();
                // When a role name and|or a list is provided
                else
                    roles = MembershipCommon.GetRoles(this, service, null, RoleName, RoleList, _ignoreFailures);

                // Each role goes to the pipeline as its own object because enumeration is
                // requested.
                WriteObject(roles, true);
            }
            catch (Exception ex)
            {
                // Errors are written rather than thrown, so a script calling this keeps running
                // after a failure.
                var record = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(record);
            }
        }
    }
}
