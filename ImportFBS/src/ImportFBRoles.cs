using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Common.Services;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Import;
using Continua.Shared;
using ImportFBS.Roles;

namespace ImportFBS
{
    /// <summary>
    /// Imports roles from FBRoles.xml, skipping the administrator role and any role whose name
    /// already exists.
    /// </summary>
    internal class ImportFBRoles : FBSImport
    {
        #region Declarations

        private IList<RoleDTO> roles;

        #endregion

        #region Constructors

        public ImportFBRoles(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
        {
            importFile = "FBRoles.xml";
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Hides rather than overrides the base Import, so callers must hold an ImportFBRoles
        /// reference for this version to run.
        /// </summary>
        public new void Import(string fbsProjectFolder)
        {
            try
            {
                if (!base.Import(fbsProjectFolder)) return;
                if (XmlDoc != null)
                {
                    Log.WriteLine("Role Import Start: {0}", DateTime.Now);

                    // Loads existing roles first so SaveRole can detect name clashes before
                    // calling CreateRole.
                    With<IMembershipService>(x => roles = x.GetRoles().ToList());

                    var rIterator = Common.GetXmlIterator(XmlDoc, "/ArrayOfRole/Role");

                    HtmlWriter.WriteLine("<h1>Users, Groups and Roles</h1>");

                    // Each role is imported independently; a failure in one is logged inside
                    // ImportRole and the loop continues.
                    while (rIterator.MoveNext())
                    {
                        ImportRole(rIterator.Current);
                    }

                    Log.WriteLine("Role Import End: {0}", DateTime.Now);
                }
            }
            catch (Exception exception)
            {
                Log.WriteLine("The following error occurred importing roles from FBS to Continua CI: '{0}'", exception.Message);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the created or already existing role, or null for the administrator role or on
        /// error.
        /// </summary>
        private RoleDTO ImportRole(XPathNavigator xml)
        {
            try
            {
                var role = new Role(xml);

                if (!role.IsAdministratorRole())
                {
                    Dictionary<string, int> allPermissionsCount = null;

                    // Permission counts per category are re-fetched for every role so
                    // CleanupPermissions can compare against the full set.
                    With<IMembershipService>(
                        x => allPermissionsCount = Common.GetCount(x.GetPermissions().Select(s => s.Category).ToList()));
                    role.CleanupPermissions(allPermissionsCount);

                    var newRole = SaveRole(role.ConvertToRoleDTO());

                    // Roles created here are added to the list so a later duplicate in the same
                    // file is caught by SaveRole; a role that could not be saved is not.
                    if (roles == null) roles = new List<RoleDTO>();
                    if (newRole != null) roles.Add(newRole);
                    return newRole;
                }
            }
            catch (Exception exception)
            {
                Log.WriteLine("The following error occurred importing role data from FBS to Continua CI: '{0}'",
                              exception.Message);
            }

            return null;
        }

        private RoleDTO SaveRole(RoleDTO role)
        {
            try
            {
                if (roles != null)
                {
                    // The clash check ignores case, so a name differing only in case returns the
                    // existing role.
                    var existing = roles.FirstOrDefault(x => x.Name.Equals(role.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (existing != null)
                    {
                        Log.WriteLine("Unable to create new role '{0}' as this role already exists.", role.Name);
                        return existing;
                    }
                }

                With<IMembershipService>(x => role = x.CreateRole(role));
                Log.WriteLine("Created new role '{0}'.", role.Name);
                HtmlWriter.WriteLine("<p>Created role '{0}'.</p>", role.Name);
                return role;
            }
            catch (Exception exception)
            {
                Log.WriteLine("Unable to create new role '{0}'. The following error occurred: {1}", role.Name,
                              exception.Message);
            }

            return null;
        }

        #endregion
    }
}
