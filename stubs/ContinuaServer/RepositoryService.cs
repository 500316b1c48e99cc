// Stand-in server (see Program.cs): the operations of IRepositoryService that the parts call.
// The repository plug-ins it offers and the changesets it would find by polling come from the
// --data file.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace ContinuaServer
{
    public class RepositoryService
    {
        private readonly ServerState _state;

        public RepositoryService(ServerState state)
        {
            _state = state;
        }

        public IList<PlugInDescription> GetPlugIns()
        {
            _state.RequireUser();
            return _state.RepositoryPlugIns;
        }

        /// <summary>
        /// A repository is global when it belongs to no project and no configuration.
        /// </summary>
        public IEnumerable<RepositoryDTO> GetRepositories(RepositoryFetchOptions options, bool detailed)
        {
            _state.RequireUser();
            switch (options.Type)
            {
                case RepositoryFetchOptions.FetchType.Global:
                    return _state.Repositories.Where(r => r.Project == null && r.Configuration == null);
                case RepositoryFetchOptions.FetchType.ProjectAndGlobal:
                case RepositoryFetchOptions.FetchType.AllForProject:
                    return _state.Repositories.Where(r => (r.Project == null && r.Configuration == null) || r.Project?.Id == options.ProjectId
                        || _state.Configurations.Any(c => c.Id == r.Configuration?.Id && c.Project.Id == options.ProjectId));
                case RepositoryFetchOptions.FetchType.AssociatedWithProject:
                    return _state.Repositories.Where(r => r.Project?.Id == options.ProjectId);
                default:
                    return _state.Repositories;
            }
        }

        public RepositoryDTO AddRepository(RepositoryDTO repository)
        {
            _state.RequireUser();
            repository.Id = Guid.NewGuid();
            Check(repository);
            _state.Repositories.Add(repository);
            return repository;
        }

        public RepositoryDTO UpdateRepository(RepositoryDTO repository)
        {
            _state.RequireUser();
            var index = _state.Repositories.IndexOf(Find(repository.Id));
            Check(repository);
            _state.Repositories[index] = repository;
            return repository;
        }

        public void DeleteRepository(Guid repositoryId)
        {
            _state.RequireUser();
            _state.Repositories.Remove(Find(repositoryId));
        }

        public IEnumerable<RepositoryUserMapDTO> GetRepositoryUserMaps()
        {
            _state.RequireUser();
            return _state.RepositoryUserMaps;
        }

        public RepositoryUserMapDTO AddRepositoryUserMap(RepositoryUserMapDTO map)
        {
            _state.RequireUser();
            if (string.IsNullOrWhiteSpace(map.Username))
                throw new ArgumentException("A user name is required.");
            map.Repository = Find(map.Repository.Id).ToEntityDTO();
            if (_state.RepositoryUserMaps.Any(m => m.Repository.Id == map.Repository.Id && string.Equals(m.Username, map.Username, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"User '{map.Username}' is already mapped to '{map.Repository.Name}'.");
            _state.RepositoryUserMaps.Add(map);
            return map;
        }

        public IEnumerable<ChangesetDTO> GetChangesetsForRepository(Guid repositoryId)
        {
            _state.RequireUser();
            return _state.Changesets.Where(c => c.RepositoryId == repositoryId);
        }

        public IEnumerable<ChangesetDTO> GetChangesetsForUser(Guid userId)
        {
            _state.RequireUser();
            return _state.Changesets.Where(c => c.UserId == userId);
        }

        public ChangesetDTO GetChangesetById(Guid changesetId)
        {
            _state.RequireUser();
            return _state.Changesets.FirstOrDefault(c => c.Id == changesetId);
        }

        public PlugInDescription GetPlugInByName(string name)
        {
            _state.RequireUser();
            return _state.RepositoryPlugIns.FirstOrDefault(p => p.Name == name)
                ?? throw new InvalidOperationException($"There is no repository type '{name}'.");
        }

        public RepositoryDTO GetRepositoryById(Guid id, bool detailed)
        {
            _state.RequireUser();
            return Find(id);
        }

        /// <summary>
        /// The project's repositories that the named configuration may use: the project-wide ones
        /// and the configuration's own.
        /// </summary>
        public IEnumerable<RepositoryDTO> GetAssociatedRepositoriesByConfigurationName(string projectSlug, string configurationName)
        {
            _state.RequireUser();
            var configuration = _state.FindConfiguration(projectSlug, configurationName);
            return _state.Repositories.Where(r => r.Project?.Id == configuration.Project.Id && (r.Configuration == null || r.Configuration.Id == configuration.Id));
        }

        /// <summary>
        /// Moves a repository to a configuration (and its project), to a project, or to the server.
        /// </summary>
        public RepositoryDTO UpdateRepositoryScope(Guid id, Guid? projectId, Guid? configurationId)
        {
            var repository = Find(id);
            var configuration = configurationId == null ? null : _state.Configurations.FirstOrDefault(c => c.Id == configurationId)
                ?? throw new InvalidOperationException("The configuration does not exist.");
            var project = configuration != null ? _state.Projects.FirstOrDefault(p => p.Id == configuration.Project.Id)
                : projectId == null ? null : _state.Projects.FirstOrDefault(p => p.Id == projectId) ?? throw new InvalidOperationException("The project does not exist.");
            if (project == null)
                _state.RequirePermission(Guid.Empty, "Administration.ManageCIServer");
            else
                _state.RequirePermission(project.Id, "Projects.Edit");
            repository.Project = project == null ? null : new EntityDTO(project.Id, project.Name, project.Slug);
            repository.Configuration = configuration == null ? null : new EntityDTO(configuration.Id, configuration.Name);
            return repository;
        }

        private RepositoryDTO Find(Guid id)
        {
            var repository = _state.Repositories.FirstOrDefault(r => r.Id == id);
            if (repository == null)
                throw new InvalidOperationException("The repository does not exist.");
            return repository;
        }

        private void Check(RepositoryDTO repository)
        {
            ServerState.CheckName("repository", repository.Name, _state.Repositories.Any(r => r.Id != repository.Id && string.Equals(r.Name, repository.Name, StringComparison.OrdinalIgnoreCase)));
            if (_state.RepositoryPlugIns.All(p => p.Name != repository.PlugIn?.Name))
                throw new InvalidOperationException($"There is no repository type '{repository.PlugIn?.Name}'.");
        }
    }
}
