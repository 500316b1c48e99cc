/*
 * Lists registered agents and grants or withdraws an agent's authorization by its id, returning
 * the agent in slim form.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    public interface IAgentRegistrationService
    {
        IEnumerable<RegisteredAgentDTO> GetRegisteredAgents(bool refresh);
        RegisteredAgentSlimDTO Authorize(Guid agentId);
        RegisteredAgentSlimDTO Deauthorize(Guid agentId);
    }
}
