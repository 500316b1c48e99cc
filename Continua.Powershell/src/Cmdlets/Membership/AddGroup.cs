/*
 * Resolves the destination groups and the users and groups to add through MembershipCommon. Each
 * user or group then gets the destinations added to its own membership list, and the whole object
 * is sent back with a single service update and written to the pipeline. If nothing valid remains
 * on either side, a warning is written and no update happens. Any exception that reaches
 * ExecuteService becomes a non-terminating error record. IgnoreFailures also turns a failure on
 * one user or group into a warning, and processing moves on to the next one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Continua.Common;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;

namespace Continua.Powershell.Cmdlets.Membership
{
    /// <summary>
    /// Adds users and groups to destination groups, which are picked by ToGroup, ToGroupName or
    /// ToGroupList.
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "Group")]
    public class AddGroup : ServiceCmdlet<IMembershipService>
    {
        #region Overrides

        public override string CmdletName
        {
            get
            {
                return "Add-Group";
            }
        }

        #endregion

        #region Parameter Properties

        [Parameter]
        [ValidateNotNullOrEmpty]
        public GroupDTO ToGroup
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string ToGroupName
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string ToGroupList
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public UserDTO User
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string UserName
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string UserList
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public GroupDTO Group
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string GroupName
        {
            get;
            set;
        }

        [Parameter]
        [ValidateNotNullOrEmpty]
        public string GroupList
        {
            get;
            set;
        }

        [Parameter]
        public SwitchParameter IgnoreFailures
        {
            get
            {
                return _ignoreFailures;
            }
            set
            {
                _ignoreFailures = value;
            }
        }
        /// <summary>
        /// Read by both helper methods from inside their lambdas, as well as being passed to the
        /// MembershipCommon lookups.
        /// </summary>
        private bool _ignoreFailures;
        #endregion

        #region Methods

        protected override void ExecuteService(IMembershipService service)
        {
            try
            {
                // All three lookups run before any emptiness check, and each receives the same
                // failure setting as the rest of the cmdlet.
                IEnumerable<EntityDTO> destGroups = MembershipCommon.GetGroupsAsEntities(this, service, ToGroup, ToGroupName, ToGroupList, _ignoreFailures);
                IEnumerable<UserDTO> users = MembershipCommon.GetUsers(this, service, User, UserName, UserList, _ignoreFailures);
                IList<GroupDTO> groups = MembershipCommon.GetGroups(this, service, Group, GroupName, GroupList, _ignoreFailures);
                if (!destGroups.Any())
                {
                    WriteWarning("No valid destination groups specified");
                    return;
                }
                // Either users or groups is enough to proceed; the warning fires only when both
                // are empty.
                if (!users.Any() && !groups.Any())
                {
                    WriteWarning("No valid users or groups specified to be added to destination group");
                    return;
                }
                // Users are processed before groups. A rethrown failure while processing users
                // skips every group, but updates already sent for earlier users stay in place.
                AddUsersToGroups(service, destGroups, users);
                AddGroupsToGroups(service, destGroups, groups);
            }
            catch (System.Exception e)
            {
                // Reported with the id "-1", the InvalidOperation category and no target object,
                // so the cmdlet writes an error instead of terminating.
                ErrorRecord err = new ErrorRecord(e, "-1", ErrorCategory.InvalidOperation, null);
                WriteError(err);
            }
        }

        /// <summary>
        /// For each user, any destination that is not already in user.Groups is appended. Then
        /// UpdateUser is called once for that user, even when every destination was already
        /// present. The user object is written only after its update succeeds.
        /// </summary>
        private void AddUsersToGroups(IMembershipService service, IEnumerable<EntityDTO> destGroups, IEnumerable<UserDTO> users)
        {
            users.Each(user =>
            {
                try
                {
                    destGroups.Each(destGroup =>
                    {
                        if (!user.Groups.Contains(destGroup))
                        {
                            user.Groups.Add(destGroup);
                            WriteVerbose(string.Format("Added user '{0}' to '{1}' group", user.UserName, destGroup.Name));
                        }
                        else
                        {
                            // A destination that is already present only produces a warning and
                            // does not stop the remaining destinations for this user.
                            WriteWarning(string.Format("User '{0}' is already a member of '{1}' group", user.UserName, destGroup.Name));

                        }
                    });
                    service.UpdateUser(user);
                    WriteObject(user);
                }
                catch (System.Exception e)
                {
                    // With IgnoreFailures the user's failure is reduced to a warning and the loop
                    // continues. Otherwise the exception goes up to ExecuteService, which stops
                    // the whole run.
                    if (_ignoreFailures)
                    {
                        WriteWarning(string.Format("Unable to add user '{0}' to group {1}", user.UserName, e.Message));
                    }
                    else
                    {
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// For each group, each destination is put into group.MemberOf. It is skipped if already
        /// there, or if it appears in group.Members.
        /// </summary>
        private void AddGroupsToGroups(IMembershipService service, IEnumerable<EntityDTO> destGroups, IEnumerable<GroupDTO> groups)
        {
            groups.Each(group =>
            {
                try
                {
                    destGroups.Each(destGroup =>
                    {
                        // MemberOf is checked first, so an existing membership is reported as such
                        // even when the circular-reference test would also match.
                        if (group.MemberOf.Contains(destGroup))
                        {
                            WriteWarning(string.Format("Group '{1}' is already a member of '{0}' group", destGroup.Name, group.Name));
                        }
                        else if (group.Members.Contains(destGroup))
                        {
                            // For example, if A is in B's Members and B were added to A's group
                            // list, each would contain the other.
                            WriteWarning(string.Format("Group '{0}' is a member of '{1}' group. Adding group '{1}' as a member of '{0}' would result in a circular reference", destGroup.Name, group.Name));
                        }
                        else
                        {
                            group.MemberOf.Add(destGroup);
                            WriteVerbose(string.Format("Added '{1}' group to '{0}' group", destGroup.Name, group.Name));
                        }
                    });
                    // One update per group sends its whole state, including the case where every
                    // destination was skipped.
                    service.UpdateGroup(group);
                    WriteObject(group);
                }
                catch (System.Exception e)
                {
                    // This follows the same rule as for users: with IgnoreFailures a warning is
                    // written and the next group is processed, and otherwise the exception is
                    // rethrown.
                    if (_ignoreFailures)
                    {
                        WriteWarning(string.Format("Unable to add group to '{0} group' {1}", group.Name, e.Message));
                    }
                    else
                    {
                        throw;
                    }
                }
            });
        }
        #endregion
    }
}
