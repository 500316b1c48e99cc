// Stand-in server (see Program.cs): the operations of IConfigurationService that the parts call.
// Configurations keep their stages, triggers, repositories and variables inside them.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace ContinuaServer
{
    public class ConfigurationService
    {
        private readonly ServerState _state;

        public ConfigurationService(ServerState state)
        {
            _state = state;
        }

        public ConfigurationDTO GetConfigurationById(Guid id, bool includeStages, bool includeTriggers, bool includeRepositories)
        {
            _state.RequireUser();
            return Find(id);
        }

        public ConfigurationDTO GetConfigurationByName(Guid projectId, string name, bool includeStages, bool includeTriggers, bool includeRepositories)
        {
            _state.RequireUser();
            return _state.FindConfiguration(projectId, name);
        }

        public IEnumerable<ConfigurationDTO> GetConfigurationsForProject(Guid projectId, bool includeDetails)
        {
            _state.RequireUser();
            return _state.Configurations.Where(c => c.Project.Id == projectId);
        }

        public IEnumerable<ConfigurationDTO> GetConfigurations()
        {
            _state.RequireUser();
            return _state.Configurations;
        }

        public ConfigurationDTO AddConfiguration(ConfigurationDTO configuration)
        {
            _state.RequireUser();
            configuration.Id = Guid.NewGuid();
            Check(configuration);
            _state.Configurations.Add(configuration);
            return configuration;
        }

        public ConfigurationDTO SaveConfiguration(ConfigurationDTO configuration)
        {
            _state.RequireUser();
            var index = _state.Configurations.IndexOf(Find(configuration.Id));
            Check(configuration);
            _state.Configurations[index] = configuration;
            return configuration;
        }

        public void DeleteConfiguration(Guid configurationId)
        {
            _state.RequireUser();
            _state.Configurations.Remove(Find(configurationId));
        }

        public void AssignRepositoriesToConfig(Guid configurationId, IList<EntityDTO> repositories)
        {
            _state.RequireUser();
            Find(configurationId).Repositories = repositories;
        }

        public void UpdateStagesForConfig(Guid configurationId, StageDefinitionDTO[] stages)
        {
            _state.RequireUser();
            Find(configurationId).Stages = stages.ToList();
        }

        public TriggerDTO SaveTrigger(Guid projectId, string configurationName, TriggerDTO trigger)
        {
            _state.RequireUser();
            var configuration = _state.FindConfiguration(projectId, configurationName);
            if (string.IsNullOrWhiteSpace(trigger.Name))
                throw new ArgumentException("A trigger name is required.");
            var index = configuration.Triggers.ToList().FindIndex(t => t.Id == trigger.Id);
            if (configuration.Triggers.Any(t => !t.Deleted && t.Id != trigger.Id && string.Equals(t.Name, trigger.Name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A trigger named '{trigger.Name}' already exists.");
            if (index < 0)
            {
                trigger.Id = Guid.NewGuid();
                configuration.Triggers.Add(trigger);
            }
            else
                configuration.Triggers[index] = trigger;
            return trigger;
        }

        /// <summary>
        /// A deleted trigger stays in its configuration, marked Deleted.
        /// </summary>
        public void DeleteTrigger(Guid triggerId)
        {
            _state.RequireUser();
            var trigger = _state.Configurations.SelectMany(c => c.Triggers).FirstOrDefault(t => t.Id == triggerId && !t.Deleted);
            if (trigger == null)
                throw new InvalidOperationException("The trigger does not exist.");
            trigger.Deleted = true;
        }

        /// <summary>
        /// One page of the triggers of a project (or of all projects), filtered by name and
        /// enabled state, sorted by a trigger property ("Name", "Enabled", "LastExecuted", ...;
        /// " desc" for descending).
        /// </summary>
        public PageableEnumeration<TriggerDTO> GetTriggersPaged(Guid? projectId, Paging paging, bool? enabledOnly)
        {
            _state.RequireUser();
            var triggers = _state.Configurations
                .Where(c => projectId == null || c.Project.Id == projectId)
                .SelectMany(c => c.Triggers.Where(t => !t.Deleted).Select(t =>
                {
                    var trigger = ServerState.Copy(t);
                    trigger.Configuration = new EntityDTO(c.Id, c.Name);
                    trigger.Project = c.Project;
                    return trigger;
                }))
                .Where(t => enabledOnly == null || t.Enabled == enabledOnly)
                .Where(t => string.IsNullOrEmpty(paging.Filter) || (t.Name ?? "").IndexOf(paging.Filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            var sort = (paging.Sort ?? "Name").Split(' ');
            var property = typeof(TriggerDTO).GetProperty(sort[0]) ?? typeof(TriggerDTO).GetProperty("Name");
            var sorted = sort.Length > 1 && sort[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                ? triggers.OrderByDescending(t => property.GetValue(t))
                : triggers.OrderBy(t => property.GetValue(t));
            var pageSize = Math.Max(1, paging.PageSize);
            return new PageableEnumeration<TriggerDTO>(sorted.Skip((Math.Max(1, paging.Page) - 1) * pageSize).Take(pageSize), triggers.Count);
        }

        public void SetTriggerEnabled(Guid triggerId, bool enabled)
        {
            var configuration = _state.Configurations.FirstOrDefault(c => c.Triggers.Any(t => t.Id == triggerId && !t.Deleted))
                ?? throw new InvalidOperationException("The trigger does not exist.");
            _state.RequirePermission(configuration.Project.Id, "Projects.Edit");
            var trigger = configuration.Triggers.First(t => t.Id == triggerId);
            trigger.Enabled = enabled;
            trigger.LastModified = DateTime.UtcNow;
        }

        /// <summary>
        /// The project's configurations that set their own version format instead of the project's.
        /// </summary>
        public IEnumerable<EntityDTO> GetOverridingConfigurationsForProject(Guid projectId)
        {
            _state.RequireUser();
            return _state.Configurations.Where(c => c.Project.Id == projectId && !string.IsNullOrEmpty(c.VersionFormat))
                .Select(c => new EntityDTO(c.Id, c.Name)).ToList();
        }

        public IEnumerable<EntityDTO> ClearVersioningOverridesForProject(Guid projectId)
        {
            _state.RequirePermission(projectId, "Projects.Edit");
            var cleared = GetOverridingConfigurationsForProject(projectId);
            foreach (var configuration in _state.Configurations.Where(c => cleared.Contains(new EntityDTO(c.Id, c.Name))))
                configuration.VersionFormat = null;
            return cleared;
        }

        /// <summary>
        /// The permissions that can be granted on configurations.
        /// </summary>
        public IEnumerable<PermissionDTO> GetPermissionsForConfigurations(bool includeInherited)
        {
            _state.RequireUser();
            return MembershipService.Permissions.Where(p => p.Name.StartsWith("Configurations."));
        }

        /// <summary>
        /// Copies a configuration, with its triggers, under a new name into a project. The
        /// repositories the actions name are copied for the clone (the others are shared), and
        /// with clonePermissions so is the configuration's access control list.
        /// </summary>
        public ConfigurationDTO CloneConfiguration(string projectSlug, string configurationName, string newConfigurationName, Guid projectId, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions)
        {
            _state.RequirePermission(projectId, "Configurations.Create");
            var source = _state.FindConfiguration(projectSlug, configurationName);
            var project = _state.Projects.FirstOrDefault(p => p.Id == projectId) ?? throw new InvalidOperationException("The project does not exist.");
            var clone = ServerState.CopyConfiguration(source, project);
            clone.Name = newConfigurationName;
            Check(clone);
            _state.Configurations.Add(clone);
            _state.CloneRepositories(repositoryCloneActions, project, clone);
            if (clonePermissions && _state.Acls.TryGetValue(source.Id, out var entries))
                _state.Acls[clone.Id] = ServerState.Copy(entries);
            return clone;
        }

        /// <summary>
        /// The names of the project's configurations, triggers or repositories that start with the
        /// text typed so far.
        /// </summary>
        public IEnumerable<Suggestion> GetQuerySuggestions(Guid projectId, Guid? configurationId, QuerySuggestionFor suggestionsFor, string current)
        {
            _state.RequireUser();
            if (_state.Projects.All(p => p.Id != projectId))
                throw new InvalidOperationException("The project does not exist.");
            var configurations = _state.Configurations.Where(c => c.Project.Id == projectId && (configurationId == null || c.Id == configurationId)).ToList();
            var names = suggestionsFor == QuerySuggestionFor.Configurations ? configurations.Select(c => c.Name)
                : suggestionsFor == QuerySuggestionFor.Triggers ? configurations.SelectMany(c => c.Triggers.Where(t => !t.Deleted).Select(t => t.Name))
                : _state.Repositories.Where(r => r.Project?.Id == projectId).Select(r => r.Name);
            return names.Where(n => n.StartsWith(current ?? "", StringComparison.OrdinalIgnoreCase)).Distinct().OrderBy(n => n)
                .Select(n => new Suggestion { Text = n, Description = suggestionsFor.ToString() }).ToList();
        }

        public ConfigurationVariableDTO AddConfigurationVariable(ConfigurationVariableDTO variable, Guid configurationId, string configurationName)
        {
            _state.RequireUser();
            Find(configurationId).Variables.Add(variable);
            return variable;
        }

        private ConfigurationDTO Find(Guid id)
        {
            var configuration = _state.Configurations.FirstOrDefault(c => c.Id == id);
            if (configuration == null)
                throw new InvalidOperationException("The configuration does not exist.");
            return configuration;
        }

        private void Check(ConfigurationDTO configuration)
        {
            if (string.IsNullOrWhiteSpace(configuration.Name))
                throw new ArgumentException("A configuration name is required.");
            if (configuration.Project == null || _state.Projects.All(p => p.Id != configuration.Project.Id))
                throw new InvalidOperationException("The configuration's project does not exist.");
            if (_state.Configurations.Any(c => c.Id != configuration.Id && c.Project.Id == configuration.Project.Id && string.Equals(c.Name, configuration.Name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A configuration named '{configuration.Name}' already exists in this project.");
        }
    }
}
