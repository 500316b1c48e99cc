/*
 * A user account as IMembershipService creates, reads and updates it; Enabled defaults to true and
 * Groups is never null after either constructor.
 */
using System;
using System.Collections.Generic;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    public class UserDTO : DataTransferObject
    {
        public UserDTO()
        {
            Groups = new List<EntityDTO>();
        }

        public UserDTO(string userName, string password, string firstName, string lastName, string email, IEnumerable<EntityDTO> groups)
        {
            UserName = userName;
            Password = password;
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            // Copies groups into a new list, so later changes to the caller's sequence do not
            // reach the user; a null groups argument throws ArgumentNullException.
            Groups = new List<EntityDTO>(groups);
        }

        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public bool HtmlEmail { get; set; }
        public bool IsLdapUser { get; set; }
        public bool Enabled { get; set; } = true;
        public List<EntityDTO> Groups { get; set; }

        /// <summary>
        /// For example, FirstName "Jo" with LastName null gives "Jo " trimmed to "Jo"; both null
        /// give "".
        /// </summary>
        public string FullName => $"{FirstName} {LastName}".Trim();
    }
}
