/*
 * Imports users from the FBUsers.xml export into Continua through the membership service, then
 * builds groups from each user's roles and grants those groups roles on the application securable.
 * Import first takes a snapshot of the existing users, groups, roles and application ACL entries
 * into the four list fields, and the later steps read and update these lists rather than querying
 * the service again. Each user element is created or matched by ImportUser and SaveUser, and
 * ImportGroups then folds that user's roles into in-memory groups. Only after all users are
 * processed does SaveGroups push the groups, and ImportAcls must follow it because it keys ACL
 * entries on the group ids that SaveGroups fills in. Errors are caught and written to the log
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Continua.Common.Enums;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Import;
using Continua.Shared;
using Continua.Shared.Constants;

namespace ImportFBS
{
    internal class ImportFBUsers : FBSImport
    {
        /// <summary>
        /// Known users, seeded from the service and extended with each user ImportUser saves;
        /// SaveUser checks it so a user name that already exists is not created again.
        /// </summary>
        IList<UserDTO> _users;

        /// <summary>
        /// A name seen again replaces its entry rather than adding a second one, because
        /// ImportGroups removes the match and re-adds the edited group; entries whose Id is still a
        /// default Guid are unsaved and SaveGroups creates them.
        /// </summary>
        IList<GroupDTO> _groups;
        IList<RoleDTO> _roles;
        /// <summary>
        /// Access control entries on the application securable; SaveAcl chooses update over create
        /// when an entry with the same Id is already in this list.
        /// </summary>
        IList<AccessControlListEntryDTO> _acls;

        public ImportFBUsers(ContinuaConnection conn, string logPath, string htmlPath)
            : base(conn, logPath, htmlPath)
        {
            importFile = "FBUsers.xml";
        }

        public void Import(string fbsProjectFolder, string defaultPassword)
        {
            try
            {
                // Stops here when the base overload reports failure.
                if (!Import(fbsProjectFolder))
                    return;

                if (XmlDoc != null)
                {
                    Log.WriteLine("User Import Start: {0}", DateTime.Now);

                    // Takes one snapshot of the current membership state, so the later duplicate
                    // checks, group merges and ACL lookups run against these lists.
                    With<IMembershipService>(x =>
                    {
                        _users = x.GetUsers().ToList();
                        _groups = x.GetGroups().ToList();
                        _roles = x.GetRoles().ToList();
                        _acls = x.GetAclEntriesForSecurable(WellKnownID.Application.Securable).ToList();
                    });

                    XPathNodeIterator iter = Common.GetXmlIterator(XmlDoc, "/ArrayOfUser/User");

                    bool addedPasswordMsg = false;

                    // Stays Forms unless the service call below assigns the mode.
                    AuthenticationMode authMode = AuthenticationMode.Forms;

                    With<IMembershipService>(x => { authMode = x.GetAuthMode(); });

                    while (iter.MoveNext())
                    {
                        // Standard users are only imported when forms logins are enabled, that is
                        // Forms or Both; under LDAP they are skipped, and the report explains this
                        // below.
                        if ((authMode == AuthenticationMode.Forms || authMode == AuthenticationMode.Both))
                        {
                            if (iter.Current.GetAttribute("type", XSINAMESPACE) == "StandardUser")
                            {
                                UserDTO user = ImportUser(iter.Current, defaultPassword);

                                if (user == null)
                                    continue;

                                // Any standard user that comes back, whether new or already
                                // existing, triggers the default-password note.
                                addedPasswordMsg = true;

                                ImportGroups(iter.Current, user);
                            }
                        }

                        if (iter.Current.GetAttribute("type", XSINAMESPACE) == "ActiveDirectoryUser")
                        {
                            // are they currently configured to use Active Directory
                            bool isLDAP = true;

                            // Under Forms an Active Directory user becomes a standard login with
                            // the default password, so it also triggers the password note; under
                            // LDAP or Both it stays linked to the directory.
                            if (authMode == AuthenticationMode.Forms)
                                isLDAP = false;

                            UserDTO user = ImportUser(iter.Current, defaultPassword, isLDAP);

                            if (user != null)
                            {
                                if (!isLDAP)
                                    addedPasswordMsg = true;

                                ImportGroups(iter.Current, user);
                            }
                        }
                    }

                    // Add a message about how the users are.
                    if (addedPasswordMsg == true)
                        HtmlWriter.WriteLine(
                            "<p>Passwords cannot be ported from FinalBuilder Server to Continua. All standard users' passwords that were created have been set to the default password: '{0}'. These passwords will need to be updated within Continua.</p>",
                            defaultPassword);

                    if (authMode == AuthenticationMode.Forms)
                        HtmlWriter.WriteLine(
                            "<p>Your Continua environment is currently setup to use Forms authentication which does not support Active Directory. This means that any Active Directory users that were setup in FinalBuilder Server have been created in Continua as Standard login users.</p>");
                    else if (authMode == AuthenticationMode.LDAP)
                        HtmlWriter.WriteLine(
                            "<p>Your Continua environment is currently setup to use LDAP authentication which does not support standard login users. These users have not been imported into Continua as all users must be linked to an Active Directory account while Continua is set to use LDAP authentication.</p>");

                    // Groups are pushed only after every user is processed, so each group gathers
                    // all its members before it is created or updated once.
                    SaveGroups();

                    // Must follow SaveGroups, because new groups only get the Id that ACL entries
                    // reference once they have been created.
                    ImportAcls();

                    Log.WriteLine("User Import End: {0}", DateTime.Now);
                    HtmlWriter.WriteLine("<h1 class=\"beginImport\">End FinalBuilder Server Import</h1>");
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("The following error occurred importing users from FBS to Continua CI: '{0}'",
                              ex.Message);
            }
        }

        /// <summary>
        /// Builds the FBS User from the element, converts it and saves it; a non-null result is
        /// appended to _users so later users in the same file meet it in the duplicate check.
        /// Returns null when parsing or saving fails.
        /// </summary>
        UserDTO ImportUser(XPathNavigator xml, string defaultPassword, bool isLDAP = false)
        {
            try
            {
                User fbsUser = new User(xml, defaultPassword, isLDAP);

                UserDTO user = fbsUser.ConvertToUserDTO();

                user = SaveUser(user);

                if (user != null)
                {
                    if (_users == null)
                        _users = new List<UserDTO>();

                    _users.Add(user);
                }

                return user;
            }
            catch (Exception ex)
            {
                Log.WriteLine("The following error occurred importing user data from FBS to Continua CI: '{0}'",
                              ex.Message);
                return null;
            }
        }

        UserDTO SaveUser(UserDTO user)
        {
            try
            {
                if (_users != null)
                {
                    // The name match ignores case through ToLower, so 'Admin' and 'admin' count as
                    // one user; the existing DTO is returned instead of null so the caller still
                    // attaches group roles to it.
                    if (_users.FirstOrDefault(x => x.UserName.ToLower() == user.UserName.ToLower()) != null)
                    {
                        Log.WriteLine("Unable to create new user '{0}' as this user already exists.", user.UserName);
                        return _users.FirstOrDefault(x => x.UserName.ToLower() == user.UserName.ToLower());
                    }
                }

                // The service result replaces the local DTO, so later steps use the returned DTO,
                // including its Id, for group membership.
                With<IMembershipService>(x => { user = x.CreateUser(user); });
                Log.WriteLine("Created new user '{0}'.", user.UserName);
                HtmlWriter.WriteLine("<p>Created user '{0}'.</p>", user.UserName);

                return user;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Unable to create new user '{0}'. The following error occurred: {1}", user.UserName,
                              ex.Message);
            }

            // Reached only after a logged exception.
            return null;
        }

        /// <summary>
        /// Merges each RoleForServers entry of the user's element into _groups: the group named
        /// after the role gains the user as a member and, when a matching role exists, that role.
        /// Always returns null, and callers ignore the result.
        /// </summary>
        GroupDTO ImportGroups(XPathNavigator xml, UserDTO user)
        {
            // The node is re-parsed into its own document so that the absolute path below, rooted
            // at /User, only matches this user's roles.
            XPathDocument doc = new XPathDocument(new StringReader(xml.OuterXml));
            XPathNodeIterator iter = Common.GetXmlIterator(doc, "/User/Roles/RoleForServers");

            while (iter.MoveNext())
            {
                GroupDTO grp = null;

                try
                {
                    string groupName = iter.Current.SelectSingleNode("RoleName").Value;
                    RoleDTO role = null;

                    // The FBS 'Administrator' role maps to the 'Administrators' group and to the
                    // system administrator role by id; any other role name must match a Continua
                    // role name exactly, or the group gets no role.
                    if (groupName == "Administrator")
                    {
                        groupName = "Administrators";
                        role = _roles.FirstOrDefault(x => x.Id == WellKnownID.Role.SystemAdministrator);
                    }                            
                    else
                        role = _roles.FirstOrDefault(x => x.Name == groupName);

                    // An existing group is taken out and re-added after editing, so one name does
                    // not gain a second entry.
                    if (_groups != null && _groups.FirstOrDefault(x => x.Name == groupName) != null)
                    {
                        grp = _groups.FirstOrDefault(x => x.Name == groupName);
                        _groups.Remove(grp);
                    }
                    else
                    {
                        // A new DTO keeps its default Id, which SaveGroups treats as not yet
                        // created.
                        grp = new GroupDTO();
                        grp.Name = groupName;
                    }

                    // The user is added only once, so a second role entry or a repeated user
                    // element does not duplicate the member.
                    if (grp.Members == null || grp.Members.Count() == 0 ||
                        !grp.Members.Any(x => x.Id == user.Id))
                        grp.Members.Add(new EntityDTO(user.Id, user.UserName, 1001));

                    if (role != null && grp.Roles.FirstOrDefault(x => x.Id == role.Id) == null)
                        grp.Roles.Add(role);
                    
                    _groups.Add(grp);
                }
                catch (Exception ex)
                {
                    // grp is still null if the failure came before the group was found or created,
                    // hence the null-conditional access.
                    Log.WriteLine("The following error occurred importing group '{0}' to Continua: '{1}'.", grp?.Name,
                                  ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Creates groups whose Id still equals a default Guid and updates the rest, writing the
        /// service's Id back onto the list entry so ImportAcls can match ACL entries to it. A
        /// failure for one group is logged and the loop moves on.
        /// </summary>
        void SaveGroups()
        {
            foreach (GroupDTO group in _groups)
            {
                try
                {
                    With<IMembershipService>(x =>
                        {
                            if (group.Id.ToString() == new Guid().ToString())
                            {
                                GroupDTO dto = x.CreateGroup(group);
                                group.Id = dto.Id;
                                Log.WriteLine("Created new group '{0}'", group.Name);
                                HtmlWriter.WriteLine("<p>Created group '{0}'.</p>", group.Name);
                            }
                            else
                            {
                                GroupDTO dto = x.UpdateGroup(group);
                                group.Id = dto.Id;
                                Log.WriteLine("Updated group '{0}'", group.Name);
                            }
                        });
                }
                catch(Exception ex)
                {
                    Log.WriteLine("The following error occurred importing group '{0}' to Continua: '{1}'.", group.Name, ex.Message);
                }
            }
        }

        /// <summary>
        /// For each group with a matching role (by name, or the system administrator role for
        /// 'Administrators'), makes sure the group's ACL entry on the application securable
        /// includes that role, saves it, and refreshes _acls with the saved entry.
        /// </summary>
        void ImportAcls()
        {
            foreach (GroupDTO group in _groups)
            {
                try
                {
                    RoleDTO role = null;

                    if (group.Name != "Administrators")
                        role = _roles.FirstOrDefault(x => x.Name == group.Name);
                    else
                        role = _roles.FirstOrDefault(x => x.Id == WellKnownID.Role.SystemAdministrator);

                    if (role != null)
                    {
                        // Entries are matched by the group's Id, which is why SaveGroups must run
                        // first.
                        AccessControlListEntryDTO acl = _acls.FirstOrDefault(x => x.SecurityEntity.Id == group.Id);

                        if (acl == null)
                        {
                            // A new entry gets the securable's id as its Id; SaveAcl then creates
                            // it unless _acls already holds an entry with that Id.
                            acl = new AccessControlListEntryDTO();
                            acl.Id = WellKnownID.Application.Securable;
                            acl.SecurityEntity = new EntityDTO(group.Id, group.Name, 1002);
                            acl.Roles.Add(new EntityDTO(role.Id, role.Name, 1003));
                        }
                        else if (acl.Roles.FirstOrDefault(x => x.Id == role.Id) == null)
                            acl.Roles.Add(new EntityDTO(role.Id, role.Name, 1003));

                        // Null means the save failed and was logged, so the list is left as it
                        // was.
                        acl = SaveAcl(acl);

                        if (acl != null)
                        {
                            // Replacing by Id keeps one entry per Id, so the next group's lookup
                            // and SaveAcl's create-or-update check see the saved state.
                            AccessControlListEntryDTO existing = _acls.FirstOrDefault(x => x.Id == acl.Id);

                            if (existing != null)
                                _acls.Remove(existing);

                            _acls.Add(acl);
                        }
                    }
                }
                catch(Exception ex)
                {
                    Log.WriteLine("The following error occurred importing group '{0}' to Continua: '{1}'.", group.Name, ex.Message);

                }
            }
        }

        /// <summary>
        /// Updates when _acls already has an entry with this Id and creates otherwise; either way
        /// the entry the service returns replaces the argument and is returned. Returns null on
        /// failure.
        /// </summary>
        AccessControlListEntryDTO SaveAcl(AccessControlListEntryDTO acl)
        {
            try
            {
                With<IMembershipService>(
                    x =>
                        {
                            if (_acls.FirstOrDefault(y => y.Id == acl.Id) != null)
                            {
                                acl = x.UpdateAclEntry(WellKnownID.Application.Securable, acl);
                                Log.WriteLine("Updated the access control list entry for the group '{0}'.",
                                              acl.SecurityEntity.Name);
                            }
                            else
                            {
                                acl = x.CreateAclEntry(WellKnownID.Application.Securable, acl);
                                Log.WriteLine("Created the access control list entry for the group '{0}'.",
                                              acl.SecurityEntity.Name);
                                HtmlWriter.WriteLine("<p>Created access control list for the group '{0}'.</p>",
                                                     acl.SecurityEntity.Name);
                            }
                        });
                return acl;
            }
            catch (Exception ex)
            {
                Log.WriteLine("The following error occurred importing the access control list entry for the group '{0}': '{1}'.",acl.SecurityEntity.Name, ex.Message);
                return null;
            }
        }
    }
}
