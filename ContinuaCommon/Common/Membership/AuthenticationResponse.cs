using Continua.Common.Enums;

namespace Continua.Common.Membership
{
    /// <summary>
    /// Reply to a login: the result and, on success, the user name as the server stores it.
    /// </summary>
    public class AuthenticationResponse
    {
        public AuthenticationResult Result { get; set; }
        public string AuthenticatedUserName { get; set; }
    }
}
