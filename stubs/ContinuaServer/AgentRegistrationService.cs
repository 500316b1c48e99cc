// Stand-in server (see Program.cs): the operations of IAgentRegistrationService that the parts
// call. The agents come from the --data file, as the real server learns them when they register.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace ContinuaServer
{
    public class AgentRegistrationService
    {
        private readonly ServerState _state;

        public AgentRegistrationService(ServerState state)
        {
            _state = state;
        }

        public IEnumerable<RegisteredAgentDTO> GetRegisteredAgents(bool refresh)
        {
            _state.RequireUser();
            return _state.Agents;
        }

        public RegisteredAgentSlimDTO Authorize(Guid agentId)
        {
            return SetStatus(agentId, AgentStatus.Authorized, AgentStatus.UnAuthorized);
        }

        public RegisteredAgentSlimDTO Deauthorize(Guid agentId)
        {
            return SetStatus(agentId, AgentStatus.UnAuthorized, AgentStatus.Authorized);
        }

        private RegisteredAgentSlimDTO SetStatus(Guid agentId, AgentStatus set, AgentStatus clear)
        {
            _state.RequireAdministrator();
            var agent = _state.Agents.FirstOrDefault(a => a.AgentId == agentId);
            if (agent == null)
                throw new InvalidOperationException("The agent is not registered.");
            agent.Status = (agent.Status & ~clear) | set;
            return new RegisteredAgentSlimDTO { AgentId = agent.AgentId, Hostname = agent.Hostname, Status = agent.Status };
        }
    }
}
