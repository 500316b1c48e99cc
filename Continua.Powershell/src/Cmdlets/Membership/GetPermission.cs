using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Continua.Common;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Powershell.Cmdlets;

namespace Continua.Powershell.Cmdlets.Membership
{
    /// <summary>
    /// Lists permissions from the membership service, optionally narrowed by name, list or a
    /// wildcard category match.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "Permission")]
    public class GetPermission : ServiceCmdlet<IMembershipService>
    {
        private bool _ignoreFailures;

        /// <summary>
        /// The name of this cmdlet
        /// </summary>
        public override string CmdletName
        {
            get { return "Get-Permission"; }
        }

        /// <summary>
        /// The name of the permission to get
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string PermissionName { get; set; }

        /// <summary>
        /// The names of the permissions to get
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string PermissionList { get; set; }

        /// <summary>
        /// A specific permission category that this cmdlet should 
        /// get. Example: "User"
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Category { get; set; }

        /// <summary>
        /// Passed through to MembershipCommon so that lookups of individual names can skip
        /// failures.
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public SwitchParameter IgnoreFailures
        {
            get { return _ignoreFailures; }
            set { _ignoreFailures = value; }
        }

        /// <summary>
        /// Implemented method from ServiceCMDlet method. This method builds 
        /// permission based on parameters provided to the command and then ouputs those permissions.
        /// </summary>
        /// <param name="service">A reference to the centrifuge service</param>
        protected override void ExecuteService(IMembershipService service)
        {
            try
            {
                // This first call is always replaced by one of the branches below, so its result
                // is never used.
                IEnumerable<PermissionDTO> permissions = service.GetPermissions();

                // When neither a permission name nor a list is provided
                if(PermissionName == null && PermissionList == null)
                    permissions = service.GetPermissions();
                // When a permission name and|or a list is provided
                else
                    permissions = MembershipCommon.GetPermissions(this, service, null, PermissionName, PermissionList, _ignoreFailures);

                // See if a category was requested which means we want to return all permissions within
                // a given category
                if (!string.IsNullOrEmpty(Category))
                {
                    // The category may contain wildcards, so we need to build a wildcard pattern
                    // to see if any match
                    WildcardPattern wildCardPattern = new WildcardPattern(Category, WildcardOptions.IgnoreCase);

                    // Return all permissions that are a match
                    permissions = permissions.Where(x => wildCardPattern.IsMatch(x.Category));
                }

                // Passing true enumerates the sequence, so each permission is written to the
                // pipeline separately and the category filter runs only at this point.
                WriteObject(permissions, true);
            }
            catch (Exception ex)
            {
                // Any failure, including one raised while enumerating the filtered sequence, is
                // reported as a non-terminating error instead of stopping the pipeline.
                var record = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(record);
            }
        }
    }
}
