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
    /// Lists users, optionally narrowed by name or list and then by case-insensitive wildcard
    /// matches on first name, last name and email.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "User")]
    public class GetUser : ServiceCmdlet<IMembershipService>
    {
        private bool _ignoreFailures;

        /// <summary>
        /// The name of this cmdlet
        /// </summary>
        public override string CmdletName
        {
            get { return "Get-User"; }
        }

        /// <summary>
        /// The name of the user to get
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string UserName { get; set; }

        /// <summary>
        /// The name of the users to get
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string UserList { get; set; }

        /// <summary>
        /// The first name of users to find.
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string FirstName { get; set; }

        /// <summary>
        /// The last name of users to find.
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string LastName { get; set; }

        /// <summary>
        /// The email address of users to find.
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        public string Email { get; set; }

        /// <summary>
        /// Passed through to MembershipCommon when specific user names are requested.
        /// </summary>
        [Parameter]
        public SwitchParameter IgnoreFailures
        {
            get { return _ignoreFailures; }
            set { _ignoreFailures = value; }
        }

        /// <summary>
        /// Implemented method from ServiceCMDlet method. This method gets the users based
        /// on parameters provided to the command and then ouputs them
        /// </summary>
        /// <param name="service">A reference to the centrifuge service</param>
        protected override void ExecuteService(IMembershipService service)
        {
            try
            {
                IEnumerable<UserDTO> users = null;

                // When neither a user name nor a list is provided
                if (UserName == null && UserList == null)
                    users = service.GetUsers();
                // When a user name and|or a list is provided
                else
                    users = MembershipCommon.GetUsers(this, service, null, UserName, UserList, IgnoreFailures);

                // If a search parameter is specified we will fulfill the request here.
                if (!string.IsNullOrEmpty(FirstName))
                {
                    // The wildcard filters stack, so a user must match every pattern supplied; for
                    // example FirstName "J*" with LastName "Sm?th" keeps only users meeting both.
                    var firstNamePattern = new WildcardPattern(FirstName, WildcardOptions.IgnoreCase);
                    users = users.Where(x => firstNamePattern.IsMatch(x.FirstName));
                }

                // If a search parameter is specified we will fulfill the request here.
                if (!string.IsNullOrEmpty(LastName))
                {
                    var lastNamePattern = new WildcardPattern(LastName, WildcardOptions.IgnoreCase);
                    users = users.Where(x => lastNamePattern.IsMatch(x.LastName));
                }

                // If a search parameter is specified we will fulfill the request here.
                if (!string.IsNullOrEmpty(Email))
                {
                    var emailPattern = new WildcardPattern(Email, WildcardOptions.IgnoreCase);
                    users = users.Where(x => emailPattern.IsMatch(x.Email));
                }

                // Filtering is deferred, so all the Where clauses run during this enumeration.
                WriteObject(users, true);
            }
            catch (Exception ex)
            {
                // Failures during lookup or filtering become non-terminating errors.
                var record = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(record);
            }
        }
    }
}
