// Stand-in server (see Program.cs): its whole state, the stand-in's database. --data loads it
// from JSON in this shape: {"Users":[…], "Administrators":["name"], "Groups":[…], "Roles":[…],
// "Projects":[…], "Configurations":[…], "Builds":[…],
// "Agents":[{"Hostname":"…","Status":"Online, Authorized"}], "RepositoryPlugIns":[{"Name":"Git",
// "Category":"…","Properties":["RepositoryURL",…]}], "Repositories":[…], "RepositoryUserMaps":[…],
// "Changesets":[{"RepositoryId":"…","UserId":"…","Revision":"…","Comment":"…"}], "IssueConnectors":[…],
// "Acls":{"<securable id>":[…]}, "ApplicationVariables":[…], "EnvironmentVariables":[…],
// "ServerProperties":[{"Name":"…","Scope":"Default","Value":"…"}], "CleanupPolicies":[…],
// "AuthMode":0, "PasswordPolicy":{"MinLength":6,…}}.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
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
        /// The access control list of each securable by its id; Guid.Empty is the server itself.
        /// </summary>
        public Dictionary<Guid, List<AccessControlListEntryDTO>> Acls { get; set; } = new Dictionary<Guid, List<AccessControlListEntryDTO>>();

        public List<VariableDTO> ApplicationVariables { get; set; } = new List<VariableDTO>();
        public List<VariableDTO> EnvironmentVariables { get; set; } = new List<VariableDTO>();
        public List<ServerPropertyDTO> ServerProperties { get; set; } = new List<ServerPropertyDTO>();

        /// <summary>
        /// The server's cleanup policy (no ProjectId) and the projects' overriding ones.
        /// </summary>
        public List<BuildCleanupPolicyDTO> CleanupPolicies { get; set; } = new List<BuildCleanupPolicyDTO>();

        public AuthenticationMode AuthMode { get; set; }

        /// <summary>
        /// Minimum counts a password must meet: MinLength, MinNumOfLowercaseLetters,
        /// MinNumOfUppercaseLetters, MinNumOfDigits, MinNumOfSpecialCharacters.
        /// </summary>
        public Dictionary<string, int> PasswordPolicy { get; set; }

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
            ApplicationVariables.Concat(EnvironmentVariables).Where(v => v.Id == Guid.Empty).ToList().ForEach(v => v.Id = Guid.NewGuid());
            Configurations.Where(c => c.Id == Guid.Empty).ToList().ForEach(c => c.Id = Guid.NewGuid());
            Configurations.SelectMany(c => c.Triggers).Where(t => t.Id == Guid.Empty).ToList().ForEach(t => t.Id = Guid.NewGuid());
            PasswordPolicy = PasswordPolicy ?? new Dictionary<string, int>();
            foreach (var rule in new[] { "MinLength", "MinNumOfLowercaseLetters", "MinNumOfUppercaseLetters", "MinNumOfDigits", "MinNumOfSpecialCharacters" })
            {
                if (!PasswordPolicy.ContainsKey(rule))
                    PasswordPolicy[rule] = rule == "MinLength" ? 6 : 0;
            }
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
            if (!CallerIsAdministrator())
                throw new UnauthorizedAccessException("Only an administrator may do this.");
        }

        public bool CallerIsAdministrator()
        {
            return Caller == SystemIdentity || Administrators.Contains(FindUser(Caller)?.UserName ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The caller's permissions on a securable: all of them for an administrator, otherwise
        /// those of the roles that the server's and the securable's access control lists give the
        /// caller or a group the caller is a member of.
        /// </summary>
        public List<PermissionDTO> PermissionsOf(Guid securableId)
        {
            if (CallerIsAdministrator())
                return MembershipService.Permissions.ToList();
            var user = FindUser(Caller);
            if (user == null)
                return new List<PermissionDTO>();
            var entities = Groups.Where(g => g.Members.Any(m => m.Id == user.Id)).Select(g => g.Id).Append(user.Id).ToList();
            var roleIds = new[] { Guid.Empty, securableId }.Distinct()
                .SelectMany(id => Acls.TryGetValue(id, out var entries) ? entries : new List<AccessControlListEntryDTO>())
                .Where(e => e.SecurityEntity != null && entities.Contains(e.SecurityEntity.Id))
                .SelectMany(e => e.Roles.Select(r => r.Id)).ToList();
            var names = Roles.Where(r => roleIds.Contains(r.Id)).SelectMany(r => r.Permissions).ToList();
            return MembershipService.Permissions.Where(p => names.Contains(p.Name)).ToList();
        }

        /// <summary>
        /// The project's configuration of that name.
        /// </summary>
        public ConfigurationDTO FindConfiguration(Guid projectId, string name)
        {
            return Configurations.FirstOrDefault(c => c.Project.Id == projectId && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Configuration '{name}' does not exist.");
        }

        /// <summary>
        /// The configuration of that name in the project with that slug.
        /// </summary>
        public ConfigurationDTO FindConfiguration(string projectSlug, string name)
        {
            return Configurations.FirstOrDefault(c => string.Equals(c.Project.Slug, projectSlug, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Configuration '{name}' does not exist.");
        }

        /// <summary>
        /// A copy of the configuration for the project, under a new id and with new ids for its
        /// triggers; not yet stored.
        /// </summary>
        public static ConfigurationDTO CopyConfiguration(ConfigurationDTO source, ProjectDTO project)
        {
            var copy = Copy(source);
            copy.Id = Guid.NewGuid();
            copy.Project = new SecurableEntityDTO(project.Id, project.Name, project.Slug);
            copy.Triggers.ToList().ForEach(t => t.Id = Guid.NewGuid());
            return copy;
        }

        /// <summary>
        /// Copies the repositories that the clone actions mark, into the cloned project (and
        /// configuration).
        /// </summary>
        public void CloneRepositories(IEnumerable<RepositoryCloneActionDTO> actions, ProjectDTO project, ConfigurationDTO configuration)
        {
            foreach (var action in (actions ?? new RepositoryCloneActionDTO[0]).Where(a => a.Copy))
            {
                var copy = Copy(Repositories.FirstOrDefault(r => r.Id == action.RepositoryId) ?? throw new InvalidOperationException("The repository does not exist."));
                copy.Id = Guid.NewGuid();
                copy.Name = $"{copy.Name} ({configuration?.Name ?? project.Name})";
                copy.Project = new EntityDTO(project.Id, project.Name, project.Slug);
                copy.Configuration = configuration == null ? null : new EntityDTO(configuration.Id, configuration.Name);
                Repositories.Add(copy);
            }
        }

        /// <summary>
        /// Throws for a missing name, and for a name another entity of the kind already has.
        /// </summary>
        public static void CheckName(string kind, string name, bool taken)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException($"A {kind} name is required.");
            if (taken)
                throw new InvalidOperationException($"A {kind} named '{name}' already exists.");
        }

        public void RequirePermission(Guid securableId, string permission)
        {
            if (PermissionsOf(securableId).All(p => p.Name != permission))
                throw new UnauthorizedAccessException($"You do not have the '{permission}' permission.");
        }

        /// <summary>
        /// A detached copy, to change without changing the stored object.
        /// </summary>
        public static T Copy<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }
    }
}
