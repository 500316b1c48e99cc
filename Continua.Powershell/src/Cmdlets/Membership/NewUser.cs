using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Powershell.Validation;

namespace Continua.Powershell.Cmdlets.Membership
{
    /// <summary>
    /// This cmdlet creates a new user on the server.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "User")]
    public class NewUser : ServiceCmdlet<IMembershipService>
    {
        /// <summary>
        /// Backs the UseActiveDirectory switch; when it is set, no password is required.
        /// </summary>
        private bool _useActiveDirectory;

        public override string CmdletName
        {
            get { return "New-User"; }
        }

        /// <summary>
        /// The username for the new user
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, HelpMessage = "The username for the new user")]
        [ValidateNotNullOrEmpty]
        [CustomValidatePattern(Pattern = "^[A-Za-z0-9][A-Za-z0-9_-]*$", Message = "Username can only contain letters, numbers, dashes or underscores.")]
        public string UserName { get; set; }

        /// <summary>
        /// The slug for the new user
        /// </summary>
        [Parameter(Mandatory = true, Position = 1, HelpMessage = "The slug for the new user")]
        [ValidateNotNullOrEmpty]
        [CustomValidatePattern(Pattern = "^[A-Za-z0-9][A-Za-z0-9_-]*$", Message = "Slug can only contain letters, numbers, dashes or underscores.")]
        public string Slug { get; set; }

        /// <summary>
        /// The first name of the new user
        /// </summary>
        [Parameter(Mandatory = true, Position = 2, HelpMessage = "The first name of the new user")]
        [ValidateNotNullOrEmpty]
        public string FirstName { get; set; }

        /// <summary>
        /// The last name of the new user
        /// </summary>
        [Parameter(Mandatory = true, Position = 3, HelpMessage = "The last name of the new user")]
        [ValidateNotNullOrEmpty]
        public string LastName { get; set; }

        /// <summary>
        /// The email address of the new user
        /// </summary>
        [Parameter(Mandatory = true, Position = 4, HelpMessage = "The email address of the new user")]
        [ValidateNotNullOrEmpty]
        public string Email { get; set; }

        /// <summary>
        /// Flag, true if email should be html format
        /// </summary>
        [Parameter]
        public bool HtmlEmail { get; set; }

        /// <summary>
        /// User the active directory attribute if a user is to be created 
        /// from a directory service.
        /// </summary>
        [Parameter]
        public SwitchParameter UseActiveDirectory
        {
            get { return _useActiveDirectory; }
            set { _useActiveDirectory = value; }
        }

        /// <summary>
        /// The password of the new user
        /// </summary>
        [Parameter]
        [ValidateNotNullOrEmpty]
        [CustomValidatePattern(Pattern = @"^[0-9A-z!@#$%^&*?_+=-]{3,}$", Message = "Password can only contain letters, numbers and special characters.")]
        public string Password { get; set; }

        /// <summary>
        /// Create the user on the server after the user has confirmed. 
        /// </summary>
        /// <param name="service"></param>
        protected override void ExecuteService(IMembershipService service)
        {
            // A user needs either directory authentication or a password; without one of them the
            // command stops before calling the service.
            if (!_useActiveDirectory && string.IsNullOrEmpty(Password))
            {
                var record = new ErrorRecord(new ContinuaCmdletException("Must use active directory or provide a password", CmdletName), "-1",
                                                 ErrorCategory.InvalidResult, null);
                WriteError(record);
                return;
            }
                
            try
            {
                var user = CreateNewUser(service);

                WriteObject(user);
            }
            catch (Exception ex)
            {
                var record = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(record);
            }
        }

        /// <summary>
        /// This method is used to create the user
        /// </summary>
        /// <param name="service">The service to create the user on</param>
        /// <returns>The user that was created</returns>
        private UserDTO CreateNewUser(IMembershipService service)
        {
            // The user starts with an empty list of entities, and Password may be null when the
            // active directory option is used.
            var user = new UserDTO(UserName, Password, FirstName, LastName, Email, new List<EntityDTO>());

            // Create the new user on the Console server
            user.HtmlEmail = HtmlEmail;
            user.IsLdapUser = _useActiveDirectory;
            // The service's return value is overwritten below by a fresh lookup.
            user = service.CreateUser(user);

            // Get the newly created user back in one sense. This will 
            // contain the user ID
            user = service.GetUserByUserName(UserName);

            // FullName comes from the server's copy and not from the parameters given.
            WriteVerbose("Added new user '" + user.FullName + "' with user name '" + user.UserName + "'");

            return user;
        }
    }
}
