// Stand-in server (see Program.cs): the operations of IRepositoryService that the parts call.
// The repository plug-ins it offers and the changesets it would find by polling come from the
// --data file.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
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
                    return _state.Repositories.Where(r => (r.Project == null && r.Configuration == null) || r.Project?.Id == options.ProjectId
                        || _state.Configurations.Any(c => c.Id == r.Configuration?.Id && c.Project.Id == options.ProjectId));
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

        private RepositoryDTO Find(Guid id)
        {
            var repository = _state.Repositories.FirstOrDefault(r => r.Id == id);
            if (repository == null)
                throw new InvalidOperationException("The repository does not exist.");
            return repository;
        }

        private void Check(RepositoryDTO repository)
        {
            if (string.IsNullOrWhiteSpace(repository.Name))
                throw new ArgumentException("A repository name is required.");
            if (_state.RepositoryPlugIns.All(p => p.Name != repository.PlugIn?.Name))
                throw new InvalidOperationException($"There is no repository type '{repository.PlugIn?.Name}'.");
            if (_state.Repositories.Any(r => r.Id != repository.Id && string.Equals(r.Name, repository.Name, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"A repository named '{repository.Name}' already exists.");
        }
    }
}
