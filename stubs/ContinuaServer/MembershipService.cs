// Stand-in server (see Program.cs): the operations of IMembershipService that the parts call.
using System;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.DataTransferObjects;

namespace ContinuaServer
{
    public class MembershipService
    {
        private readonly ServerState _state;

        public MembershipService(ServerState state)
        {
            _state = state;
        }

        public AuthenticationResponse Authenticate(string userName, string password)
        {
            var user = _state.FindUser(userName);
            if (user == null || user.Password != password)
                return new AuthenticationResponse { Result = AuthenticationResult.InvalidCredentials };
            return new AuthenticationResponse { Result = AuthenticationResult.Success, AuthenticatedUserName = user.UserName };
        }

        public bool GetAnyUsers()
        {
            return _state.Users.Count > 0;
        }

        /// <summary>
        /// The first user created on an empty server is an administrator.
        /// </summary>
        public UserDTO CreateUser(UserDTO user)
        {
            _state.RequireAdministrator();
            if (string.IsNullOrWhiteSpace(user.UserName))
                throw new ArgumentException("A user name is required.");
            if (_state.FindUser(user.UserName) != null)
                throw new InvalidOperationException($"A user named '{user.UserName}' already exists.");
            user.Id = Guid.NewGuid();
            if (_state.Users.Count == 0)
                _state.Administrators.Add(user.UserName);
            _state.Users.Add(user);
            return WithoutPassword(user);
        }

        public UserDTO GetUserByUserName(string userName)
        {
            _state.RequireUser();
            var user = _state.FindUser(userName);
            return user == null ? null : WithoutPassword(user);
        }

        private static UserDTO WithoutPassword(UserDTO user)
        {
            var copy = ServerState.Copy(user);
            copy.Password = null;
            return copy;
        }
    }
}
