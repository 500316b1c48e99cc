using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    public interface IConfigurationService
    {
        ConfigurationDTO GetConfigurationById(Guid id, bool includeStages, bool includeTriggers, bool includeRepositories);
        ConfigurationVariableDTO AddConfigurationVariable(ConfigurationVariableDTO variable, Guid configurationId, string configurationName);
        ConfigurationDTO GetConfigurationByName(Guid projectId, string name, bool includeStages, bool includeTriggers, bool includeRepositories);
        IEnumerable<ConfigurationDTO> GetConfigurationsForProject(Guid projectId, bool includeDetails);
        IEnumerable<ConfigurationDTO> GetConfigurations();
        ConfigurationDTO AddConfiguration(ConfigurationDTO configuration);
        ConfigurationDTO SaveConfiguration(ConfigurationDTO configuration);
        void DeleteConfiguration(Guid configurationId);
        void AssignRepositoriesToConfig(Guid configurationId, IList<EntityDTO> repositories);

        /// <summary>
        /// Replaces the configuration's whole stage list.
        /// </summary>
        void UpdateStagesForConfig(Guid configurationId, StageDefinitionDTO[] stages);

        /// <summary>
        /// Creates the trigger on the named configuration of the project, or updates it when its
        /// Id is known.
        /// </summary>
        TriggerDTO SaveTrigger(Guid projectId, string configurationName, TriggerDTO trigger);

        void DeleteTrigger(Guid triggerId);

        IEnumerable<EntityDTO> GetOverridingConfigurationsForProject(Guid projectId);

        /// <summary>
        /// Clears the versioning overrides of the project's configurations and returns those cleared.
        /// </summary>
        IEnumerable<EntityDTO> ClearVersioningOverridesForProject(Guid projectId);

        ConfigurationDTO CloneConfiguration(string projectSlug, string configurationName, string newConfigurationName, Guid projectId, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions);
        IEnumerable<PermissionDTO> GetPermissionsForConfigurations(bool includeInherited);

        /// <summary>
        /// The triggers of one project, or of every project when projectId is null.
        /// </summary>
        PageableEnumeration<TriggerDTO> GetTriggersPaged(Guid? projectId, Paging paging, bool? enabledOnly = null);
        void SetTriggerEnabled(Guid triggerId, bool enabled);

        IEnumerable<Suggestion> GetQuerySuggestions(Guid projectId, Guid? configurationId, QuerySuggestionFor suggestionsFor, string current);
    }
}
