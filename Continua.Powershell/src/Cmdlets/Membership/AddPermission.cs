/*
 * Resolves the permissions and the target roles through MembershipCommon. The name of every
 * permission is then appended to each role's permission list, and the role is saved with
 * UpdateRole. The roles returned by the service are collected and written as one batch at the end.
 * If either lookup comes back empty, a warning is written and no role is touched. With
 * IgnoreFailures a failed role becomes a warning, and any other exception becomes a
 * non-terminating error record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Continua.Common;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;

namespace Continua.Powershell.Cmdlets.Membership
{
    [Cmdlet(VerbsCommon.Add, "Permission")]
    public class AddPermission : ServiceCmdlet<IMembershipService>
    {
        #region Overrides

        public override string CmdletName
        {
            get
            {
                return "Add-Permission";
            }
        }

        #endregion

        #region Parameter Properties

        [Parameter]
        [ValidateNotNullOrEmpty]
        public PermissionDTO Permission
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string PermissionName
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string PermissionList
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public RoleDTO ToRole
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string ToRoleName
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string ToRoleList
        {
            get;
            set;
        }

        [Parameter]
        public SwitchParameter IgnoreFailures
        {
            get
            {
                return _ignoreFailures;
            }
            set
            {
                _ignoreFailures = value;
            }
        }
        private bool _ignoreFailures;
        #endregion

        #region Methods

        protected override void ExecuteService(IMembershipService service)
        {
            try
            {
                IEnumerable<PermissionDTO> permissions = MembershipCommon.GetPermissions(this, service, Permission, PermissionName, PermissionList, _ignoreFailures);
                IEnumerable<RoleDTO> roles = MembershipCommon.GetRoles(this, service, ToRole, ToRoleName, ToRoleList, _ignoreFailures);
                if (!permissions.Any())
                {
                    WriteWarning("No valid permissions specified");
                    return;
                }
                if (!roles.Any())
                {
                    WriteWarning("No valid roles specified");
                    return;
                }
                AddPermissions(service, permissions, roles);
            }
            catch (System.Exception e)
            {
                ErrorRecord err = new ErrorRecord(e, "-1", ErrorCategory.InvalidOperation, null);
                WriteError(err);
            }
        }

        /// <summary>
        /// Because addedRoles is written only after the loop, a rethrown failure means nothing is
        /// written, even for roles that were already updated on the service.
        /// </summary>
        private void AddPermissions(IMembershipService service, IEnumerable<PermissionDTO> permissions, IEnumerable<RoleDTO> roles)
        {
            List<RoleDTO> addedRoles = new List<RoleDTO>();
            roles.Each(role =>
            {
                try
                {
                    // A new list is built from the role's current names plus each permission's
                    // Name, then assigned back to the role. For example, a role holding ["A"] with
                    // permissions B and C ends up as ["A", "B", "C"].
                    List<string> permissionNames = new List<string>(role.Permissions);
                    permissions.Each(permission =>
                    {
                        permissionNames.Add(permission.Name);
                        // The verbose message shows DisplayName, while the value actually stored
                        // is Name.
                        WriteVerbose(string.Format("Added '{0}' permission to '{1}' role", permission.DisplayName, role.Name));
                    });
                    role.Permissions = permissionNames;
                    // The role returned by UpdateRole is kept, not the local copy, so the output
                    // reflects what the service saved.
                    addedRoles.Add(service.UpdateRole(role));
                }
                catch (System.Exception e)
                {
                    // A role that fails is left out of addedRoles, so it does not appear in the
                    // output.
                    if (_ignoreFailures)
                    {
                        WriteWarning(string.Format("Unable to add permission to role '{0}' {1}", role.Name, e.Message));
                    }
                    else
                    {
                        throw;
                    }
                }
            });
            WriteObject(addedRoles, true);
        }
        #endregion
    }
}
