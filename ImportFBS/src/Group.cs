/*
 * Builds a group from an XML node, taking its name from the RoleName child, and can copy itself
 * into a plain GroupDTO that has the same name, members and roles.
 */
using System.Xml.XPath;
using Continua.Common.Services.DataTransferObjects;

namespace ImportFBS
{
    /// <summary>
    /// This object represents a group that a user belongs to.
    /// </summary>
    internal class Group : GroupDTO
    {
        #region Constructors

        public Group(XPathNavigator xml)
        {
            // SelectSingleNode returns null when there is no RoleName child, so such a node makes
            // this line throw.
            Name = xml.SelectSingleNode("RoleName").Value;
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Returns a base-type GroupDTO rather than this Group, adding each member and role one by
        /// one to the new object's collections.
        /// </summary>
        public GroupDTO ConvertToGroupDTO()
        {
            var newGroup = new GroupDTO
            {
                Name = Name,
            };

            foreach (var member in Members)
            {
                newGroup.Members.Add(member);
            }

            foreach (var role in Roles)
            {
                newGroup.Roles.Add(role);
            }

            return newGroup;
        }

        #endregion
    }
}
