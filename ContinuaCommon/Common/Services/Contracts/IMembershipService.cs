/*
 * Membership contract of the build server. It covers login and password policy, creating and
 * updating users, groups and roles, and the permission catalogue. It also holds the access control
 * entries that grant roles to a user or group on one securable, which is identified by Guid.
 * Everything crosses it as DTOs.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Common.Services.Contracts
{
    /// <summary>
    /// Users, groups, roles and permissions of the build server, and the login.
    /// </summary>
    public interface IMembershipService
    {
        /// <summary>
        /// The result is Success or InvalidCredentials; on success AuthenticatedUserName is the
        /// name as the server stores it, which need not match the userName passed in.
        /// </summary>
        AuthenticationResponse Authenticate(string userName, string password);
        bool GetAnyUsers();
        bool LdapIsEnabled();
        AuthenticationMode GetAuthMode();
        bool IsAdministrator();
        Dictionary<string, int> GetPasswordPolicy();
        bool ValidatePassword(string password);

        IEnumerable<UserDTO> GetUsers();
        UserDTO GetUserByUserName(string userName);
        UserDTO GetUserBySid(string sid);
        UserDTO CreateUser(UserDTO user);
        /// <summary>
        /// password is optional and defaults to null, so a plain update passes only the UserDTO.
        /// </summary>
        UserDTO UpdateUser(UserDTO user, string password = null);

        IEnumerable<GroupDTO> GetGroups();
        GroupDTO GetGroupByName(string name);
        GroupDTO CreateGroup(GroupDTO group);
        GroupDTO UpdateGroup(GroupDTO group);

        IEnumerable<RoleDTO> GetRoles();
        RoleDTO GetRoleById(Guid id);
        RoleDTO GetRoleByName(string name);
        RoleDTO CreateRole(RoleDTO role);
        RoleDTO UpdateRole(RoleDTO role);
        IEnumerable<EntityDTO> GetRolesAsEntities();

        IEnumerable<PermissionDTO> GetPermissions();
        /// <summary>
        /// The three flags choose whether groups, users and disabled entries appear among the
        /// returned EntityDTO references.
        /// </summary>
        IEnumerable<EntityDTO> GetSecurityEntities(bool includeGroups, bool includeUsers, bool includeDisabled);

        IEnumerable<AccessControlListEntryDTO> GetAclEntriesForSecurable(Guid securableId);
        IEnumerable<PermissionDTO> GetPermissionsForProjects();

        /// <summary>
        /// The server-wide permissions of the caller.
        /// </summary>
        IEnumerable<PermissionDTO> GetPermissionsForCurrentUser();
        /// <summary>
        /// Both calls take the securable's id apart from the entry, whose SecurityEntity and Roles
        /// say who gets which roles.
        /// </summary>
        AccessControlListEntryDTO CreateAclEntry(Guid securableId, AccessControlListEntryDTO entry);
        AccessControlListEntryDTO UpdateAclEntry(Guid securableId, AccessControlListEntryDTO entry);
    }
}
