/*
 * Turns a FinalBuilder Server role element into a Continua role. The role name and description are
 * kept, and each FinalBuilder permission is translated into one or more Continua permission
 * strings of the form Category.Action. The constructor walks the role's Permission elements, maps
 * each through GetPermissions, and adds only strings not already present. CleanupPermissions can
 * later collapse a whole category into a single "Category.*" entry. The caller supplies the
 * category totals for that step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Continua.Common.Services.DataTransferObjects;
using Continua.Import;
using Continua.Plugins.DTO;

namespace ImportFBS.Roles
{
	/// <summary>
	/// A RoleDTO built from XML, with permissions already translated and de-duplicated.
	/// </summary>
	class Role : RoleDTO
    {
        public Role(XPathNavigator xml)
            : base()
        {
            Name = xml.SelectSingleNode("Name").Value;
            Description = xml.SelectSingleNode("Description").Value;
            // The list starts empty so that a role with no recognised permissions ends up with an
            // empty list rather than null.
            Permissions = new List<string>();

            XPathNodeIterator permissionsXml = GetPermissionsXml(xml);

            while (permissionsXml.MoveNext())
            {
                // InnerXml of a Permission element is its permission name. Names with no mapping
                // give null and are skipped.
                IEnumerable<string> ps = GetPermissions(permissionsXml.Current.InnerXml);
                if (ps != null)
                {
                    foreach (string permission in ps)
                    {
                        // Several source permissions map to the same target. For example, all
                        // seven user and role permissions give Administration.Administrator, so
                        // each target string is added only once.
                        if (Permissions.FirstOrDefault(x => x.Equals(permission)) == null)
                        {
                            Permissions.Add(permission);
                        }
                    }
                }
            }
        }

        public RoleDTO ConvertToRoleDTO()
        {
            // The new RoleDTO is given the same Permissions list object, not a separate copy.
            return
                new RoleDTO
                    {
                        Name = Name,
                        Description = Description,
                        Permissions = Permissions
                    };
        }

        /// <summary>
        /// Defines whether Role is the protected "Administrator" Role.
        /// </summary>
        /// <returns>True is the Role is named "Administrator"</returns>
        public bool IsAdministratorRole()
        {
            // The comparison ignores case, so "administrator" also counts.
            if (Name.Equals("Administrator", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Translates the FinalBuilder Server permission to Continua Permission from Continua's Manage Users functionality.
        /// </summary>
        /// <param name="permissionName">FinalBuilder's permission name</param>
        /// <returns>Continua's Permission to be added to a Role's Permissions collection.</returns>
        private static IEnumerable<string> GetPermissions(string permissionName)
        {
            var permissions = new List<string>();
            // Matching is exact and case-sensitive on the FinalBuilder permission name.
            switch (permissionName)
            {

                //1. CreateUsers,
                //2. DeleteUsers,
                //3. ModifyUsers,
                //4. CreateRoles,
                //5. DeleteRoles,
                //6. ModifyRoles,
                //7. AssignRoles
                case "CreateUsers":
                case "DeleteUsers":
                case "ModifyUsers":
                case "CreateRoles":
                case "DeleteRoles":
                case "ModifyRoles":
                case "AssignRoles":
                    permissions.Add("Administration.Administrator");
                    break;
                case "ViewProjects": //8. ViewProjects
                    permissions.Add("Projects.View");
                    permissions.Add("Configurations.View");
                    // Viewing projects also grants every Builds permission through the wildcard.
                    permissions.Add("Builds.*");
                    break;
                case "CreateProjects": //9. CreateProjects
                    permissions.Add("Projects.Create");
                    permissions.Add("Configurations.Create");
                    break;
                case "DeleteProjects": //10. DeleteProjects
                    permissions.Add("Projects.Delete");
                    permissions.Add("Configurations.Delete");
                    break;
                case "ModifyProjects": //11. ModifyProjects
                    permissions.Add("Projects.Edit");
                    permissions.Add("Configurations.Edit");
                    break;

                case "CreateTriggers":
                case "DeleteTriggers":
                case "ModifyTriggers":
                case "CreateConditions":
                case "DeleteConditions":
                case "ModifyConditions":
                case "ClearBuildQueue":
                case "RemoveBuildQueueItems":
                case "SuspendProjects":
                case "ResumeSuspendedProjects":
                case "UploadProjectFiles":
                case "DownloadProjectFiles":
                case "DeleteProjectFiles":
                case "SetUserResponsibleForFailedProject":
                case "TakeResponsibilityForFailedProject":
                case "ViewLicenses":
                case "RemoveLicenses":
                case "DownloadLicenses":
                case "ConfigureSMTP":
                case "ConfigureAppearance":
                case "ConfigureGlobalNotificationTemplates":
                case "ConfigureGlobalProjectSettings":
                case "ViewOrClearApplicationLog":
                case "StartProjects":
                case "StopProjects":
                case "ForceProjectStart":
                case "DeleteProjectHistory":
                case "DefineVariable":
                case "UndefineVariable":
                case "ModifyDefinedVariables":
                case "ModifyProjectAccess":
                case "CreateProjectsNotifications":
                case "DeleteProjectNotifications":
                case "ModifyProjectNotifications":
                case "ModifyProjectNotificationTemplates":
                    // Each of these trigger, queue, file, licence, settings and variable
                    // permissions maps to the same pair, which amounts to view access plus
                    // configuration editing.
                    permissions.Add("Projects.View");
                    permissions.Add("Configurations.Edit");
                    break;
                // Permission names not listed here give no Continua permission.
                default:
                    break;
            }

            // An empty result is returned as null, and the constructor checks for that.
            if (permissions != null && permissions.Count > 0)
            {
                return permissions;
            }
            return null;
        }

        public void CleanupPermissions(Dictionary<string, int> allPermsCatCount)
        {
            // The category is the text before the first '.', so every permission string must
            // contain a dot. All strings produced by GetPermissions do.
            List<string> thisRolePermsCat = Permissions.Select(s => s.Substring(0, s.IndexOf('.'))).ToList();
            Dictionary<string, int> thisRolePermsCatCount = Common.GetCount(thisRolePermsCat);

            foreach (var item in thisRolePermsCatCount)
            {
                var val = allPermsCatCount.FirstOrDefault(x => x.Key == item.Key);
                // When this role's value for a category equals the value in allPermsCatCount,
                // every permission in that category is replaced by one wildcard. For example,
                // Projects.View, Projects.Create, Projects.Delete and Projects.Edit become
                // Projects.* when the supplied entry for Projects agrees.
                if (item.Value == val.Value)
                {
                    // Permissions is rebuilt rather than changed in place. The loop walks
                    // thisRolePermsCatCount, not Permissions, so reassigning it is allowed.
                    Permissions = Permissions.Where(x => x.Substring(0, x.IndexOf('.')) != item.Key).ToList();
                    Permissions.Add(string.Format("{0}.*", item.Key));
                }
            }


        }

        /// <summary>
        /// Permissions xml
        /// </summary>
        /// <param name="xml">the navigator to the Rol element</param>
        private static XPathNodeIterator GetPermissionsXml(XPathNavigator xml)
        {
            // The element is re-parsed into its own document so that the absolute path /Role/...
            // starts at this element. This means the element passed in must be named Role.
            var xmlDoc = new XPathDocument(new StringReader(xml.OuterXml));
            return Common.GetXmlIterator(xmlDoc, "/Role/Permissions/Permission");
        }
    }
}
