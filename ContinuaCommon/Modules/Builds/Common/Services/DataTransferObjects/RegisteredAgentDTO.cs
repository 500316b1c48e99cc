/*
 * Agent data for callers: the slim form holds the agent id, host name and status, and the full
 * form currently adds no members.
 */
using System;
using Continua.DTO;
using Continua.Modules.Builds.Common.Agents;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class RegisteredAgentSlimDTO : DataTransferObject
    {
        public Guid AgentId { get; set; }
        public string Hostname { get; set; }
        public AgentStatus Status { get; set; }
    }

    public class RegisteredAgentDTO : RegisteredAgentSlimDTO
    {
    }
}
