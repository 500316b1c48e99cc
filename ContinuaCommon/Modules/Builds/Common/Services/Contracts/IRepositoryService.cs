using System;
using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    public interface IRepositoryService
    {
        IList<PlugInDescription> GetPlugIns();

        /// <summary>
        /// The repositories the options select; detailed asks for the repositories' polling state as well.
        /// </summary>
        IEnumerable<RepositoryDTO> GetRepositories(RepositoryFetchOptions options, bool detailed);

        RepositoryDTO AddRepository(RepositoryDTO repository);
        RepositoryDTO UpdateRepository(RepositoryDTO repository);

        void DeleteRepository(Guid repositoryId);
        IEnumerable<RepositoryUserMapDTO> GetRepositoryUserMaps();
        RepositoryUserMapDTO AddRepositoryUserMap(RepositoryUserMapDTO map);
        IEnumerable<ChangesetDTO> GetChangesetsForRepository(Guid repositoryId);
        IEnumerable<ChangesetDTO> GetChangesetsForUser(Guid userId);
        ChangesetDTO GetChangesetById(Guid changesetId);

        PlugInDescription GetPlugInByName(string name);
        RepositoryDTO GetRepositoryById(Guid id, bool detailed);
        IEnumerable<RepositoryDTO> GetAssociatedRepositoriesByConfigurationName(string projectSlug, string configurationName);

        /// <summary>
        /// Moves a repository to a configuration, to a project (no configuration) or to the server
        /// (neither).
        /// </summary>
        RepositoryDTO UpdateRepositoryScope(Guid id, Guid? projectId, Guid? configurationId);
    }
}
