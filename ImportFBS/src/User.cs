/*
 * Builds a user record from an XML user node, splitting FullName into first and last names.
 * Non-LDAP users get the given default password; LDAP users get the domain appended to the user
 * name instead.
 */
using System.Xml.XPath;
using Continua.Common.Services.DataTransferObjects;
using System.Linq;

namespace ImportFBS
{
  internal class User : UserDTO
  {
    public User(XPathNavigator xml, string defaultPassword, bool isLDAP)
    {
      SetName(xml);
      IsLdapUser = isLDAP;
      UserName = xml.SelectSingleNode("Username").Value;
      Email = xml.SelectSingleNode("Email").Value;
      if (!isLDAP)
      {
        Password = defaultPassword;
      }
      else
      {
        // Produces "name@domain", with the domain taken from the text of the Domain node.
        UserName += string.Format("@{0}", xml.SelectSingleNode("Domain"));
      }
    }

    public UserDTO ConvertToUserDTO()
    {
      // Copies the fields into a fresh UserDTO, always enabled.
      return new UserDTO
      {
        FirstName = FirstName,
        LastName = LastName,
        Email = Email,
        UserName = UserName,
        Password = Password,
        IsLdapUser = IsLdapUser,
        Enabled = true
      };
    }

    private void SetName(XPathNavigator xml)
    {
      var fullName = xml.SelectSingleNode("FullName").Value;
      // Splits at the first space, so "Ann Marie Lee" gives first "Ann" and last "Marie Lee"; a
      // single word fills both names.
      if (fullName.Trim().Contains(' '))
      {
        FirstName = fullName.Substring(0, fullName.IndexOf(' '));
        LastName = fullName.Substring(fullName.IndexOf(' ') + 1);
      }
      else
      {
        FirstName = fullName;
        LastName = fullName;
      }
    }
  }
}
