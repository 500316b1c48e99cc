// Stand-in server (see Program.cs): its whole state, the stand-in's database. --data loads it
// from JSON in this shape: {"Users":[…], "Administrators":["name"], "Groups":[…], "Roles":[…],
// "Projects":[…], "Configurations":[…], "Builds":[…],
// "Agents":[{"Hostname":"…","Status":"Online, Authorized"}], "RepositoryPlugIns":[{"Name":"Git",
// "Category":"…","Properties":["RepositoryURL",…]}], "Repositories":[…], "RepositoryUserMaps":[…],
// "Changesets":[{"RepositoryId":"…","UserId":"…","Revision":"…","Comment":"…"}], "IssueConnectors":[…]}.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Newtonsoft.Json;

namespace ContinuaServer
{
    public class ServerState
    {
        public const string SystemIdentity = "System";

        public List<UserDTO> Users { get; set; } = new List<UserDTO>();
        public List<string> Administrators { get; set; } = new List<string>();
        public List<GroupDTO> Groups { get; set; } = new List<GroupDTO>();
        public List<RoleDTO> Roles { get; set; } = new List<RoleDTO>();
        public List<ProjectDTO> Projects { get; set; } = new List<ProjectDTO>();
        public List<ConfigurationDTO> Configurations { get; set; } = new List<ConfigurationDTO>();
        public List<BuildDTO> Builds { get; set; } = new List<BuildDTO>();
        public List<RegisteredAgentDTO> Agents { get; set; } = new List<RegisteredAgentDTO>();
        public List<PlugInDescription> RepositoryPlugIns { get; set; } = new List<PlugInDescription>();
        public List<RepositoryDTO> Repositories { get; set; } = new List<RepositoryDTO>();
        public List<RepositoryUserMapDTO> RepositoryUserMaps { get; set; } = new List<RepositoryUserMapDTO>();
        public List<ChangesetDTO> Changesets { get; set; } = new List<ChangesetDTO>();
        public List<IssueConnectorDTO> IssueConnectors { get; set; } = new List<IssueConnectorDTO>();

        /// <summary>
        /// The identity name the current call was made under.
        /// </summary>
        [JsonIgnore]
        public string Caller { get; set; }

        public void Prepare()
        {
            Users.Where(u => u.Id == Guid.Empty).ToList().ForEach(u => u.Id = Guid.NewGuid());
            Groups.Where(g => g.Id == Guid.Empty).ToList().ForEach(g => g.Id = Guid.NewGuid());
            Roles.Where(r => r.Id == Guid.Empty).ToList().ForEach(r => r.Id = Guid.NewGuid());
            Projects.Where(p => p.Id == Guid.Empty).ToList().ForEach(p => p.Id = Guid.NewGuid());
            Projects.SelectMany(p => p.Variables).Where(v => v.Id == Guid.Empty).ToList().ForEach(v => v.Id = Guid.NewGuid());
            Agents.Where(a => a.AgentId == Guid.Empty).ToList().ForEach(a => a.AgentId = Guid.NewGuid());
            Repositories.Where(r => r.Id == Guid.Empty).ToList().ForEach(r => r.Id = Guid.NewGuid());
            Changesets.Where(c => c.Id == Guid.Empty).ToList().ForEach(c => c.Id = Guid.NewGuid());
        }

        public UserDTO FindUser(string userName)
        {
            return Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
        }

        public void RequireUser()
        {
            if (Caller != SystemIdentity && FindUser(Caller) == null)
                throw new UnauthorizedAccessException("Access is denied.");
        }

        public void RequireAdministrator()
        {
            if (Caller != SystemIdentity && !Administrators.Contains(FindUser(Caller)?.UserName ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Only an administrator may do this.");
        }

        /// <summary>
        /// A detached copy, so that callers never hold the stored object.
        /// </summary>
        public static T Copy<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }
    }
}
