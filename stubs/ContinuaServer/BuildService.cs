// Stand-in server (see Program.cs): the operations of IBuildService that the parts call. Builds
// are queued and stopped as records; nothing is built.
using System;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;

namespace ContinuaServer
{
    public class BuildService
    {
        private readonly ServerState _state;

        public BuildService(ServerState state)
        {
            _state = state;
        }

        public BuildDTO Start(Guid configurationId)
        {
            _state.RequireUser();
            var configuration = _state.Configurations.FirstOrDefault(c => c.Id == configurationId);
            if (configuration == null)
                throw new InvalidOperationException("The configuration does not exist.");
            var build = new BuildDTO
            {
                Id = _state.Builds.Select(b => b.Id).DefaultIfEmpty().Max() + 1,
                BuildNumber = _state.Builds.Count(b => b.Configuration.Id == configurationId) + 1,
                Configuration = new EntityDTO(configuration.Id, configuration.Name),
                State = BuildState.Queued
            };
            _state.Builds.Add(build);
            return build;
        }

        public BuildDTO Stop(int buildId)
        {
            _state.RequireUser();
            var build = _state.Builds.FirstOrDefault(b => b.Id == buildId);
            if (build == null)
                throw new InvalidOperationException($"Build {buildId} does not exist.");
            build.State = BuildState.Stopped;
            return build;
        }
    }
}
