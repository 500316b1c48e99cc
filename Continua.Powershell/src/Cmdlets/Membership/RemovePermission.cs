using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;

namespace Continua.Powershell.Cmdlets.Membership
{
	/// <summary>
	/// Removes a permission from a role
	/// </summary>
	[Cmdlet(VerbsCommon.Remove, "Permission")]
	public class RemovePermission : ServiceCmdlet<IMembershipService>
	{
		public override string CmdletName => @"Remove-Permission";

		#region Parameters

		/// <summary>
		/// Permission object
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public PermissionDTO Permission { get; set; }

		/// <summary>
		/// Permission name
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string PermissionName { get; set; }

		/// <summary>
		/// Permission list
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string PermissionList { get; set; }

		/// <summary>
		/// Role to remove permission from
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public RoleDTO FromRole { get; set; }

		/// <summary>
		/// Name of role to remove permission from
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string FromRoleName { get; set; }

		/// <summary>
		/// List of roles to remove permission from
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string FromRoleList { get; set; }

		private bool _ignoreFailures = false;

		/// <summary>
		/// Ignore any errors while trying to remove the permissions and just move on.
		/// </summary>
		[Parameter]
		public SwitchParameter IgnoreFailure
		{
			get { return _ignoreFailures; }
			set { _ignoreFailures = value; }
		}

		#endregion

		/// <summary>
		/// Entry point for running the cmdlet
		/// </summary>
		/// <param name="service"></param>
		protected override void ExecuteService(IMembershipService service)
		{
			try
			{
				// Permissions and roles are both resolved before either emptiness check, so any
				// lookup failure that is not ignored surfaces even when the other list would have
				// been empty.
				var permissions = MembershipCommon.GetPermissions(this, service, Permission, PermissionName, PermissionList, _ignoreFailures);
				var roles = MembershipCommon.GetRoles(this, service, FromRole, FromRoleName, FromRoleList, _ignoreFailures);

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

				// Do the work
				RemovePermissions(service, permissions, roles);
			}
			catch (Exception ex)
			{
				var error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
				WriteError(error);
			}
		}

		private void RemovePermissions(IMembershipService service, IEnumerable<PermissionDTO> permissions, IEnumerable<RoleDTO> roles)
		{
			// Each role is updated and re-read on its own; with IgnoreFailure a failing role is
			// reported as a warning and the remaining roles still run, otherwise the first failure
			// stops the loop and lands in the outer catch.
			roles.Each(role =>
			{
				try
				{
					permissions.Each(permission =>
					{
						// The role's permission list is keyed by permission name, so removal uses
						// Name while the verbose message shows DisplayName.
						role.Permissions.Remove(permission.Name);
						WriteVerbose($"Removed '{permission.DisplayName}' permission from '{role.Name}' role");
					});
					// Removals above only change the local role object; nothing reaches the server
					// until this update.
					service.UpdateRole(role);

					// Fetch back the updated role and return it
					var updatedRole = service.GetRoleById(role.Id);
					// The role is read back by Id so the output reflects what the server stored
					// rather than the locally edited copy.
					WriteObject(updatedRole);
				}
				catch (Exception ex)
				{
					if (_ignoreFailures)
						WriteWarning($"Unable to remove permission from role '{role.Name}' {ex.Message}");
					else
						throw;
				}
			});
		}
	}
}
