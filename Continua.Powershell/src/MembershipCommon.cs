/*
 * Resolves membership objects that cmdlet parameters refer to: groups, users, roles, permissions
 * and security entities. A lookup can use three inputs: an object that is looked up again by Id
 * (by name for permissions), a case-insensitive PowerShell wildcard, and a comma-separated list of
 * exact names compared without regard to case. Every lookup fetches the full list from the
 * IMembershipService once and filters it in memory. Matches are appended in a fixed order: the
 * object first, then wildcard hits in service order, then list entries in list order. Repeats are
 * skipped. An unmatched list name either throws ContinuaCmdletException or, with ignoreFailures,
 * becomes a cmdlet warning.
 */
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Continua.Powershell
{
    internal static class MembershipCommon
    {
        /// <summary>
        /// Any mix of the three inputs may be given; if none is given, the result is an empty list.
        /// </summary>
        public static IList<GroupDTO> GetGroups(Cmdlet cmdlet, IMembershipService service, GroupDTO groupDto = null,
            string groupName = null, string groupList = null, bool ignoreFailures = false)
        {
            var allGroups = service.GetGroups();
            var groups = new System.Collections.Generic.List<GroupDTO>();
            if (groupDto != null)
            {
                // Re-reading by Id makes the result hold the service's own instance. An Id that no
                // longer exists adds nothing, and no warning is written for it.
                var group = allGroups.FirstOrDefault(g => g.Id == groupDto.Id);
                groups.AddIfNotNull(group);
            }

            if (!string.IsNullOrEmpty(groupName))
            {
                // IgnoreCase makes "dev*" match both "Developers" and "DEV-ops", and "*" matches
                // every group.
                var groupNamePattern = new WildcardPattern(groupName, WildcardOptions.IgnoreCase);
                // The Contains check keeps a group already added from groupDto from appearing a
                // second time.
                groups.AddRange(allGroups.Where(group => !groups.Contains(group) && groupNamePattern.IsMatch(group.Name)));
            }

            if (!string.IsNullOrEmpty(groupList))
            {
                // For "Admins, ,Devs", RemoveEmptyEntries keeps the " " entry. That entry is
                // trimmed to an empty name and then goes through the not-found path like any other
                // unknown name.
                groupList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Each(name =>
                {
                    try
                    {
                        // There is no wildcard handling here. With ignoreCase true, "admins" finds
                        // "Admins", but "adm*" is looked up literally.
                        var group = allGroups.FirstOrDefault(g => string.Compare(g.Name, name.Trim(), true) == 0);
                        if (!groups.Contains(group))
                        {
                            groups.AddIfNotNull(group);
                        }
                        // With ignoreFailures, the warning is written here and the loop continues.
                        // Otherwise the exception below is raised inside the try block.
                        if (group == null)
                        {
                            if (ignoreFailures)
                            {
                                cmdlet.WriteWarning($"Unable to find group '{name.Trim()}'");
                            }
                            else
                                throw new ContinuaCmdletException($"Unable to find group '{name.Trim()}'");
                        }
                    }
                    catch
                    {
                        // The not-found exception from the try block lands here too and is
                        // rethrown unchanged when failures aren't ignored. With ignoreFailures,
                        // any exception from the lookup is turned into the same warning, and the
                        // remaining names are still processed.
                        if (!ignoreFailures)
                        {
                            throw;
                        }
                        cmdlet.WriteWarning($"Unable to find group '{name.Trim()}'");
                    }
                });
            }
            return groups;
        }

        /// <summary>
        /// getGroups and getUsers choose which kinds of entity the service returns. The group and
        /// user objects are both matched by Id against that set, so one of them adds nothing if its
        /// kind was excluded.
        /// </summary>
        public static IList<EntityDTO> GetGroupsAndUsersAsEntities(Cmdlet cmdlet, IMembershipService service, GroupDTO group = null, 
            UserDTO user = null, string guName = null, string guList = null, bool getGroups = true, bool getUsers = true, bool ignoreFailures = false)
        {
            var allGUs = service.GetSecurityEntities(getGroups, getUsers, true);
            var gus = new System.Collections.Generic.List<EntityDTO>();

            if (group != null)
            {
                var groupEntity = allGUs.FirstOrDefault(guEntity => group.Id.Equals(guEntity.Id));
                gus.AddIfNotNull(groupEntity);
            }

            if (user != null)
            {
                var userEntity = allGUs.FirstOrDefault(guEntity => user.Id.Equals(guEntity.Id));
                gus.AddIfNotNull(userEntity);
            }

            if (!string.IsNullOrEmpty(guName))
            {
                var guNamePattern = new WildcardPattern(guName, WildcardOptions.IgnoreCase);
                // Entities already added from the group or user argument are excluded from the
                // wildcard matches.
                gus.AddRange(allGUs.Where(guEntity => !gus.Contains(guEntity) && guNamePattern.IsMatch(guEntity.Name)));
            }

            if (!string.IsNullOrEmpty(guList))
            {
                guList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Each(name =>
                {
                    try
                    {
                        // The list name is trimmed and compared with the current culture, ignoring
                        // case, so "qa team" finds "QA Team".
                        var guEntity = allGUs.FirstOrDefault(groupEntity => name.Trim().Equals(groupEntity.Name, StringComparison.CurrentCultureIgnoreCase));
                        if (!gus.Contains(guEntity))
                        {
                            gus.AddIfNotNull(guEntity);
                        }
                        if (guEntity == null)
                        {
                            if (ignoreFailures)
                            {
                                cmdlet.WriteWarning($"Unable to find user/group '{name.Trim()}'");
                            }
                            else
                                throw new ContinuaCmdletException($"Unable to find user/group '{name.Trim()}'");
                        }
                    }
                    catch
                    {
                        // As in GetGroups, a rethrow here aborts the remaining names, while
                        // ignoring failures turns any lookup exception into a warning.
                        if (!ignoreFailures)
                        {
                            throw;
                        }
                        cmdlet.WriteWarning($"Unable to find user/group '{name.Trim()}'");
                    }
                });
            }
            return gus;
        }

            /// <summary>
            /// Delegates with getUsers false and a null user, so only group entities are searched.
            /// The group argument has no default and must be passed explicitly, though it may be
            /// null.
            /// </summary>
            public static IList<EntityDTO> GetGroupsAsEntities(Cmdlet cmdlet, IMembershipService service, GroupDTO group,
            string groupName = null, string groupList = null, bool ignoreFailures = false)
        {
            return GetGroupsAndUsersAsEntities(cmdlet, service, group, null, groupName, groupList, true, false, ignoreFailures);
        }

        /// <summary>
        /// Unlike the other lookups, the permission object is matched by name rather than by Id.
        /// </summary>
        public static IEnumerable<PermissionDTO> GetPermissions(Cmdlet cmdlet, IMembershipService service, PermissionDTO permissionDto = null, string permissionName = null, string permissionList = null, bool ignoreFailures = false)
        {
            var allPermissions = service.GetPermissions();
            var permissions = new System.Collections.Generic.List<PermissionDTO>();

            if (permissionDto != null)
            {
                var permission = allPermissions.FirstOrDefault(p => permissionDto.Name.Equals(p.Name, StringComparison.CurrentCultureIgnoreCase));
                permissions.AddIfNotNull(permission);
            }

            if (!string.IsNullOrEmpty(permissionName))
            {
                var permissionPattern = new WildcardPattern(permissionName, WildcardOptions.IgnoreCase);
                // A wildcard match that is the same instance already added from permissionDto is
                // excluded.
                permissions.AddRange(allPermissions.Where(permission => !permissions.Contains(permission) && permissionPattern.IsMatch(permission.Name)));
            }

            if (!string.IsNullOrEmpty(permissionList))
            {
                permissionList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Each(name =>
                {
                    try
                    {
                        var perm = allPermissions.FirstOrDefault(p => name.Trim().Equals(p.Name, StringComparison.CurrentCultureIgnoreCase));

                        // Duplicates are detected by case-sensitive Name equality rather than
                        // instance equality. For example, if "*" has already added "ViewProject",
                        // a list entry "viewproject" resolves to that same permission and is
                        // skipped.
                        if (perm != null && permissions.Count(x => x.Name == perm.Name) <= 0)
                        {
                            permissions.Add(perm);
                        }
                        if (perm == null)
                        {
                            if (ignoreFailures)
                            {
                                cmdlet.WriteWarning($"Unable to find permission '{name.Trim()}'");
                            }
                            else
                                throw new ContinuaCmdletException($"Unable to find permission '{name.Trim()}'");
                        }
                    }
                    catch
                    {
                        if (!ignoreFailures)
                        {
                            throw;
                        }
                        cmdlet.WriteWarning($"Unable to find permission '{name.Trim()}'");
                    }
                });
            }

            // AsEnumerable returns the list typed as a sequence, which matches the declared return
            // type.
            return permissions.AsEnumerable();
        }

        /// <summary>
        /// Follows the same three-step pattern as GetGroups, matching the role object by Id.
        /// </summary>
        public static IEnumerable<RoleDTO> GetRoles(Cmdlet cmdlet, IMembershipService service, RoleDTO roleDto = null,
            string roleName = null, string roleList = null, bool ignoreFailures = false)
        {
            var allRoles = service.GetRoles();
            var roles = new System.Collections.Generic.List<RoleDTO>();
            if (roleDto != null)
            {
                var role = allRoles.FirstOrDefault(r => r.Id == roleDto.Id);
                roles.AddIfNotNull(role);
            }

            if (!string.IsNullOrEmpty(roleName))
            {
                var roleNamePattern = new WildcardPattern(roleName, WildcardOptions.IgnoreCase);
                roles.AddRange(allRoles.Where(r => !roles.Contains(r) && roleNamePattern.IsMatch(r.Name)));
            }

            if (!string.IsNullOrEmpty(roleList))
            {
                roleList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Each(name =>
                {
                    try
                    {
                        // The role name is compared with the list name case-insensitively and
                        // without wildcard handling.
                        var r = allRoles.FirstOrDefault(role => string.Compare(role.Name, name.Trim(), true) == 0);
                        if (!roles.Contains(r))
                        {
                            roles.AddIfNotNull(r);
                        }
                        if (r == null)
                        {
                            if (ignoreFailures)
                            {
                                cmdlet.WriteWarning($"Unable to find role '{name.Trim()}'");
                            }
                            else
                                throw new ContinuaCmdletException($"Unable to find role '{name.Trim()}'");
                        }
                    }
                    catch
                    {
                        if (!ignoreFailures)
                        {
                            throw;
                        }
                        cmdlet.WriteWarning($"Unable to find role '{name.Trim()}'");
                    }
                });
            }
            return roles.AsEnumerable();
        }

        /// <summary>
        /// Works like GetRoles, but searches the service's entity view of roles, so the RoleDTO's
        /// Id is compared with entity Ids.
        /// </summary>
        public static IEnumerable<EntityDTO> GetRolesAsEntities(Cmdlet cmdlet, IMembershipService service, RoleDTO roleDto = null,
            string roleName = null, string roleList = null, bool ignoreFailures = false)
        {
            var allRoles = service.GetRolesAsEntities();
            var roles = new System.Collections.Generic.List<EntityDTO>();
            if (roleDto != null)
            {
                var role = allRoles.FirstOrDefault(roleEntity => roleEntity.Id == roleDto.Id);
                roles.AddIfNotNull(role);
            }

            if (!string.IsNullOrEmpty(roleName))
            {
                var roleNamePattern = new WildcardPattern(roleName, WildcardOptions.IgnoreCase);
                roles.AddRange(allRoles.Where(roleEntity => !roles.Contains(roleEntity) && roleNamePattern.IsMatch(roleEntity.Name)));
            }

            if (!string.IsNullOrEmpty(roleList))
            {
                roleList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Each(name =>
                {
                    try
                    {
                        var r = allRoles.FirstOrDefault(role => string.Compare(role.Name, name.Trim(), true) == 0);
                        if (!roles.Contains(r))
                        {
                            roles.AddIfNotNull(r);
                        }
                        if (r == null)
                        {
                            if (ignoreFailures)
                            {
                                cmdlet.WriteWarning($"Unable to find role '{name.Trim()}'");
                            }
                            else
                                throw new ContinuaCmdletException($"Unable to find role '{name.Trim()}'");
                        }
                    }
                    catch
                    {
                        if (!ignoreFailures)
                        {
                            throw;
                        }
                        cmdlet.WriteWarning($"Unable to find role '{name.Trim()}'");
                    }
                });
            }
            return roles.AsEnumerable();
        }

        /// <summary>
        /// Users are matched on UserName, not on any other name field, for both the wildcard and
        /// the list.
        /// </summary>
        public static IList<UserDTO> GetUsers(Cmdlet cmdlet, IMembershipService service, UserDTO userDto = null,
            string userName = null, string userList = null, bool ignoreFailures = false)
        {
            var allUsers = service.GetUsers();
            var users = new System.Collections.Generic.List<UserDTO>();
            if (userDto != null)
            {
                var user = allUsers.FirstOrDefault(u => u.Id == userDto.Id);
                users.AddIfNotNull(user);
            }

            if (!string.IsNullOrEmpty(userName))
            {
                var userNamePattern = new WildcardPattern(userName, WildcardOptions.IgnoreCase);
                users.AddRange(allUsers.Where(user => !users.Contains(user) && userNamePattern.IsMatch(user.UserName)));
            }

            if (!string.IsNullOrEmpty(userList))
            {
                userList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Each(name =>
                {
                    try
                    {
                        // For example, "JSmith" in the list finds the user whose UserName is
                        // "jsmith".
                        var u = allUsers.FirstOrDefault(user => string.Compare(user.UserName, name.Trim(), true) == 0);
                        if (!users.Contains(u))
                        {
                            users.AddIfNotNull(u);
                        }
                        if (u == null)
                        {
                            if (ignoreFailures)
                            {
                                cmdlet.WriteWarning($"Unable to find user '{name.Trim()}'");
                            }
                            else
                                throw new ContinuaCmdletException($"Unable to find user '{name.Trim()}'");
                        }
                    }
                    catch
                    {
                        if (!ignoreFailures)
                        {
                            throw;
                        }
                        cmdlet.WriteWarning($"Unable to find user '{name.Trim()}'");
                    }
                });
            }
            return users;
        }
    }
}
