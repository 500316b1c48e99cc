using System;
using System.Management.Automation;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Powershell.Cmdlets.Membership
{
	/// <summary>
	/// Updates a user
	/// </summary>
	[Cmdlet(VerbsData.Update, "User")]
	public class UpdateUser : ServiceCmdlet<IMembershipService>
	{
		public override string CmdletName => @"Update-User";

		#region Parameters

		/// <summary>
		/// UserDTO object to be updated
		/// </summary>
		[Parameter(Position = 0, Mandatory = true, HelpMessage = "The UserDTO object to be updated")]
		[ValidateNotNull]
		public UserDTO User { get; set; }

		#endregion

		/// <summary>
		/// Entry point for running the cmdlet
		/// </summary>
		/// <param name="service"></param>
		protected override void ExecuteService(IMembershipService service)
		{
			try
			{
				// The second argument is passed as null, so this call never sends anything beyond
				// the user object itself.
				service.UpdateUser(User, null);
				WriteVerbose($"Updated user '{User.UserName}'");
				// The object written out is the caller's input, not a copy re-read from the server
				// after the update.
				WriteObject(User);
			}
			catch (Exception ex)
			{
				// Every failure, whatever its cause, is reported as ObjectNotFound with the user
				// attached as the target.
				var error = new ErrorRecord(ex, "-1", ErrorCategory.ObjectNotFound, User);
				WriteError(error);
			}
		}
	}
}
