using System;
using System.Management.Automation;
using Continua.Common.Services;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Powershell.Validation;
using Continua.Services;
using Continua.Shared.WCF.Client;

namespace Continua.Powershell.Cmdlets.Core
{
	/// <summary>
	/// Creates the installation user. It only works if there aren't any other users in the database yet.
	/// </summary>
	[Cmdlet(VerbsLifecycle.Install, "User")]
	public class InstallUser : Cmdlet
	{
		/// <summary>
		/// This class derives from Cmdlet directly instead of ServiceCmdlet, so it opens its own
		/// client below, and this property is used for the error message.
		/// </summary>
		public string CmdletName => @"Install-User";

		#region Parameters

		/// <summary>
		/// name for the new user
		/// </summary>
		[Parameter(Mandatory = true, Position = 0, HelpMessage = "The username for the new user")]
		[ValidateNotNullOrEmpty]
		[CustomValidatePattern(Pattern = "^[A-Za-z0-9][A-Za-z0-9_-]*$", Message = "UserName for this user can only contain letters, numbers, dashes or underscores.")]
		public string UserName { get; set; }

		/// <summary>
		/// password for the new user
		/// </summary>
		[Parameter(Mandatory = true, Position = 1, HelpMessage = "The password for the new user")]
		[ValidateNotNullOrEmpty]
		[CustomValidatePattern(Pattern = @"^[0-9A-z!@#$%^&*?_+=-]{3,}$", Message = @"Password can only contain letters, numbers and special characters.")]
		public string Password { get; set; }

		/// <summary>
		/// First name for the new user
		/// </summary>
		[Parameter(Mandatory = true, Position = 2, HelpMessage = "The first name for the new user")]
		[ValidateNotNullOrEmpty]
		public string FirstName { get; set; }

		/// <summary>
		/// Last name for the new user
		/// </summary>
		[Parameter(Mandatory = true, Position = 3, HelpMessage = "The last name for the new user")]
		[ValidateNotNullOrEmpty]
		public string LastName { get; set; }

		/// <summary>
		/// Email for the new user
		/// </summary>
		[Parameter(Mandatory = true, Position = 4, HelpMessage = "The email address for the new user")]
		[ValidateNotNullOrEmpty]
		public string Email { get; set; }

		/// <summary>
		/// The hostname to connect to for performing this request. Defaults to 'localhost'
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public string HostName { get; set; }

		/// <summary>
		/// The port to connect to use for performing this request
		/// </summary>
		[Parameter]
		[ValidateNotNullOrEmpty]
		public int Port { get; set; }

		#endregion

		/// <summary>
		/// Entry point when running the commandlet
		/// </summary>
		protected override void ProcessRecord()
		{
			// Create the user and add it to the system.
			var hostName = HostName;
			// Port is read but never passed to the client, so only the host name affects where the
			// request goes.
			var port = Port;
			// An empty or unset HostName falls back to localhost.
			if (String.IsNullOrEmpty(hostName))
				hostName = @"localhost";

			try
			{
				// The user is built with an empty entity array, so it starts without any linked
				// entities.
				var userDto = new UserDTO(UserName, Password, FirstName, LastName, Email, new EntityDTO[] { });

				// The client runs as the system identity, because before the first user exists
				// there is no user to authenticate as.
				using (var client = ServiceClientFactory<IMembershipService>.CreateClient(ContinuaPrincipal.System.Identity, hostName))
				{
					// Guard: the cmdlet creates only the first user; if any user exists it reports
					// ResourceBusy and creates nothing.
					if (client.Proxy.GetAnyUsers())
					{
						WriteError(new ErrorRecord(new ContinuaCmdletException(@"This cmdlet can only be run when there are no users already in the database.", CmdletName), "-1", ErrorCategory.ResourceBusy, null));
						return;
					}

					// Creation follows the check in a separate call, so the guard and the create
					// are not one atomic step.
					var result = client.Proxy.CreateUser(userDto);
					WriteVerbose($"Installed user '{UserName}'");
					WriteObject(result);
				}
			}
			catch (Exception ex)
			{
				var error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
				WriteError(error);
			}
		}
	}
}
