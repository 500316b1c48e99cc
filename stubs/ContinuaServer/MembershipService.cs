// Stand-in server (see Program.cs): the operations of IMembershipService that the parts call.
// Membership is kept in each group's Members (users and groups); a user's Groups and a group's
// MemberOf are read from there. Only an administrator may change users, groups and roles.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.DataTransferObjects;

namespace ContinuaServer
{
    public class MembershipService
    {
        /// <summary>
        /// The permissions the product's code names; the category is the part before the dot.
        /// </summary>
        internal static readonly PermissionDTO[] Permissions =
        {
            Permission("Administration.Administrator", "Administer the server"),
            Permission("Administration.ManageCIServer", "Manage the CI server"),
            Permission("Projects.View", "View projects"),
            Permission("Projects.Create", "Create projects"),
            Permission("Projects.Edit", "Edit projects"),
            Permission("Projects.Delete", "Delete projects"),
            Permission("Projects.Administrator", "Administer projects"),
            Permission("Configurations.View", "View configurations"),
            Permission("Configurations.Create", "Create configurations"),
            Permission("Configurations.Edit", "Edit configurations"),
            Permission("Configurations.Delete", "Delete configurations"),
            Permission("Configurations.Administrator", "Administer configurations"),
            Permission("Builds.CheckRepositories", "Check repositories")
        };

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
            ServerState.CheckName("user", user.UserName, _state.FindUser(user.UserName) != null);
            user.Id = Guid.NewGuid();
            if (_state.Users.Count == 0)
                _state.Administrators.Add(user.UserName);
            _state.Users.Add(user);
            user.Groups = SetGroupsOf(user.Id, user.UserName, user.Groups);
            return Present(user);
        }

        /// <summary>
        /// The password changes only when one is given; the user's Groups become its membership.
        /// </summary>
        public UserDTO UpdateUser(UserDTO user, string password)
        {
            _state.RequireAdministrator();
            var index = _state.Users.FindIndex(u => u.Id == user.Id);
            if (index < 0)
                throw new InvalidOperationException($"User '{user.UserName}' does not exist.");
            ServerState.CheckName("user", user.UserName, _state.Users.Any(u => u.Id != user.Id && Named(u.UserName, user.UserName)));
            user.Password = password ?? _state.Users[index].Password;
            _state.Users[index] = user;
            user.Groups = SetGroupsOf(user.Id, user.UserName, user.Groups);
            return Present(user);
        }

        public bool IsAdministrator()
        {
            _state.RequireUser();
            return _state.CallerIsAdministrator();
        }

        public AuthenticationMode GetAuthMode()
        {
            return _state.AuthMode;
        }

        public Dictionary<string, int> GetPasswordPolicy()
        {
            return _state.PasswordPolicy;
        }

        public bool ValidatePassword(string password)
        {
            password = password ?? string.Empty;
            var policy = _state.PasswordPolicy;
            return password.Length >= policy["MinLength"]
                && password.Count(char.IsLower) >= policy["MinNumOfLowercaseLetters"]
                && password.Count(char.IsUpper) >= policy["MinNumOfUppercaseLetters"]
                && password.Count(char.IsDigit) >= policy["MinNumOfDigits"]
                && password.Count(c => !char.IsLetterOrDigit(c)) >= policy["MinNumOfSpecialCharacters"];
        }

        /// <summary>
        /// Adds an entry under a new id; a user or group has at most one entry on a securable.
        /// </summary>
        public AccessControlListEntryDTO CreateAclEntry(Guid securableId, AccessControlListEntryDTO entry)
        {
            _state.RequireAdministrator();
            CheckAclEntry(entry);
            if (!_state.Acls.TryGetValue(securableId, out var entries))
                _state.Acls[securableId] = entries = new List<AccessControlListEntryDTO>();
            if (entries.Any(e => e.SecurityEntity.Id == entry.SecurityEntity.Id))
                throw new InvalidOperationException($"'{entry.SecurityEntity.Name}' already has an entry on this securable.");
            entry.Id = Guid.NewGuid();
            entries.Add(entry);
            return entry;
        }

        public AccessControlListEntryDTO UpdateAclEntry(Guid securableId, AccessControlListEntryDTO entry)
        {
            _state.RequireAdministrator();
            CheckAclEntry(entry);
            var entries = GetAclEntriesForSecurable(securableId).ToList();
            var index = entries.FindIndex(e => e.Id == entry.Id);
            if (index < 0)
                throw new InvalidOperationException("The access control entry does not exist.");
            _state.Acls[securableId][index] = entry;
            return entry;
        }

        private void CheckAclEntry(AccessControlListEntryDTO entry)
        {
            if (entry.SecurityEntity == null || (_state.Users.All(u => u.Id != entry.SecurityEntity.Id) && _state.Groups.All(g => g.Id != entry.SecurityEntity.Id)))
                throw new InvalidOperationException("The entry's user or group does not exist.");
            var role = entry.Roles.FirstOrDefault(r => _state.Roles.All(s => s.Id != r.Id));
            if (role != null)
                throw new InvalidOperationException($"The role '{role.Name}' does not exist.");
        }

        public IEnumerable<UserDTO> GetUsers()
        {
            _state.RequireUser();
            return _state.Users.Select(Present).ToList();
        }

        public UserDTO GetUserByUserName(string userName)
        {
            _state.RequireUser();
            var user = _state.FindUser(userName);
            return user == null ? null : Present(user);
        }

        public IEnumerable<GroupDTO> GetGroups()
        {
            _state.RequireUser();
            return _state.Groups.Select(Present).ToList();
        }

        public GroupDTO GetGroupByName(string name)
        {
            _state.RequireUser();
            var group = _state.Groups.FirstOrDefault(g => Named(g.Name, name));
            return group == null ? null : Present(group);
        }

        public GroupDTO CreateGroup(GroupDTO group)
        {
            _state.RequireAdministrator();
            ServerState.CheckName("group", group.Name, _state.Groups.Any(g => Named(g.Name, group.Name)));
            group.Id = Guid.NewGuid();
            _state.Groups.Add(group);
            return Present(group);
        }

        /// <summary>
        /// The group's MemberOf becomes the groups it is a member of.
        /// </summary>
        public GroupDTO UpdateGroup(GroupDTO group)
        {
            _state.RequireAdministrator();
            var index = _state.Groups.FindIndex(g => g.Id == group.Id);
            if (index < 0)
                throw new InvalidOperationException($"Group '{group.Name}' does not exist.");
            ServerState.CheckName("group", group.Name, _state.Groups.Any(g => g.Id != group.Id && Named(g.Name, group.Name)));
            _state.Groups[index] = group;
            group.MemberOf = SetGroupsOf(group.Id, group.Name, group.MemberOf);
            return Present(group);
        }

        public IEnumerable<RoleDTO> GetRoles()
        {
            _state.RequireUser();
            return _state.Roles;
        }

        public RoleDTO GetRoleById(Guid id)
        {
            _state.RequireUser();
            return _state.Roles.FirstOrDefault(r => r.Id == id);
        }

        public RoleDTO GetRoleByName(string name)
        {
            _state.RequireUser();
            return _state.Roles.FirstOrDefault(r => Named(r.Name, name));
        }

        public RoleDTO CreateRole(RoleDTO role)
        {
            _state.RequireAdministrator();
            ServerState.CheckName("role", role.Name, _state.Roles.Any(r => Named(r.Name, role.Name)));
            role.Id = Guid.NewGuid();
            role.Permissions = role.Permissions.Distinct().ToList();
            _state.Roles.Add(role);
            return role;
        }

        public RoleDTO UpdateRole(RoleDTO role)
        {
            _state.RequireAdministrator();
            var index = _state.Roles.FindIndex(r => r.Id == role.Id);
            if (index < 0)
                throw new InvalidOperationException($"Role '{role.Name}' does not exist.");
            ServerState.CheckName("role", role.Name, _state.Roles.Any(r => r.Id != role.Id && Named(r.Name, role.Name)));
            role.Permissions = role.Permissions.Distinct().ToList();
            _state.Roles[index] = role;
            return role;
        }

        public IEnumerable<EntityDTO> GetRolesAsEntities()
        {
            _state.RequireUser();
            return _state.Roles.Select(r => new EntityDTO { Id = r.Id, Name = r.Name }).ToList();
        }

        public IEnumerable<AccessControlListEntryDTO> GetAclEntriesForSecurable(Guid securableId)
        {
            _state.RequireUser();
            return _state.Acls.TryGetValue(securableId, out var entries) ? entries : new List<AccessControlListEntryDTO>();
        }

        /// <summary>
        /// The permissions that can be granted on projects.
        /// </summary>
        public IEnumerable<PermissionDTO> GetPermissionsForProjects()
        {
            _state.RequireUser();
            return Permissions.Where(p => p.Name.StartsWith("Projects."));
        }

        public IEnumerable<PermissionDTO> GetPermissionsForCurrentUser()
        {
            _state.RequireUser();
            return _state.PermissionsOf(Guid.Empty);
        }

        public IEnumerable<PermissionDTO> GetPermissions()
        {
            _state.RequireUser();
            return Permissions;
        }

        /// <summary>
        /// Groups, then users by user name; a disabled user only when includeDisabled is set.
        /// </summary>
        public IEnumerable<EntityDTO> GetSecurityEntities(bool includeGroups, bool includeUsers, bool includeDisabled)
        {
            _state.RequireUser();
            var entities = new List<EntityDTO>();
            if (includeGroups)
                entities.AddRange(_state.Groups.Select(g => new EntityDTO { Id = g.Id, Name = g.Name }));
            if (includeUsers)
                entities.AddRange(_state.Users.Where(u => includeDisabled || u.Enabled).Select(u => new EntityDTO { Id = u.Id, Name = u.UserName }));
            return entities;
        }

        /// <summary>
        /// Puts the user or group into the groups named and takes it out of every other group;
        /// gives the empty list to store in place of the names.
        /// </summary>
        private List<EntityDTO> SetGroupsOf(Guid memberId, string memberName, List<EntityDTO> groups)
        {
            var member = new EntityDTO { Id = memberId, Name = memberName };
            foreach (var group in _state.Groups)
            {
                if (!groups.Any(g => g.Id == group.Id))
                    group.Members.Remove(member);
                else if (!group.Members.Contains(member))
                    group.Members.Add(member);
            }
            return new List<EntityDTO>();
        }

        private UserDTO Present(UserDTO user)
        {
            var copy = ServerState.Copy(user);
            copy.Password = null;
            copy.Groups = GroupsHolding(user.Id);
            return copy;
        }

        private GroupDTO Present(GroupDTO group)
        {
            var copy = ServerState.Copy(group);
            copy.MemberOf = GroupsHolding(group.Id);
            return copy;
        }

        private List<EntityDTO> GroupsHolding(Guid memberId)
        {
            return _state.Groups.Where(g => g.Members.Any(m => m.Id == memberId)).Select(g => new EntityDTO { Id = g.Id, Name = g.Name }).ToList();
        }

        private static bool Named(string name, string other)
        {
            return string.Equals(name, other, StringComparison.OrdinalIgnoreCase);
        }

        private static PermissionDTO Permission(string name, string displayName)
        {
            return new PermissionDTO { Name = name, DisplayName = displayName, Category = name.Substring(0, name.IndexOf('.')) };
        }
    }
}
