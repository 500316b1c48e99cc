/*
 * Authorizes one build agent through the agent registration service and writes the agent record
 * that the service returns to the pipeline. The agent is named either by a RegisteredAgentDTO or
 * by its Guid id, each in its own parameter set. Both paths end in the same Authorize call, which
 * takes a Guid. Any exception is caught and reported as a non-terminating error, so it does not
 * stop the pipeline.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Powershell.Cmdlets;
using System;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Agents
{
    /// <summary>
    /// AuthorizeAgent
    /// Authorize an agent so it can start accepting builds.
    /// 
    /// E.g:
    ///  - Authorize-Agent -Agent $agent
    ///  - Authorize-Agent -AgentId $agentId
    /// </summary>
    [Cmdlet("Authorize", NounsBuild.Agent, DefaultParameterSetName = ParamSet_Agent)]
    public class AuthorizeAgent : ServiceCmdlet<IAgentRegistrationService>
    {
        /// <summary>
        /// Parameter set names. PowerShell picks the set from whichever mandatory parameter was
        /// bound, and it uses the Agent set when binding alone cannot decide.
        /// </summary>
        private const string ParamSet_Agent = "Agent";
        private const string ParamSet_AgentId = "AgentId";

        public override string CmdletName { get { return "Authorize-Agent"; } }

        [Parameter(
            Mandatory = true,
            ParameterSetName = ParamSet_Agent,
            HelpMessage = "The RegisteredAgentDTO for the agent to authorize.")]
        [ValidateNotNullOrEmpty]
        public RegisteredAgentDTO Agent { get; set; }

        [Parameter(
            Mandatory = true,
            ParameterSetName = ParamSet_AgentId,
            HelpMessage = "The Id of the agent to authorize.")]
        [ValidateNotNullOrEmpty]
        public Guid AgentId { get; set; }

        protected override void ExecuteService(IAgentRegistrationService service)
        {
            try
            {
                RegisteredAgentSlimDTO authorizedAgent = null;

                // The id in this message comes from the same parameter-set test as the branch
                // below, so the message always names the agent that is passed to Authorize.
                WriteVerbose($"Authorizing agent with id '{(ParameterSetName == ParamSet_Agent ? Agent.AgentId : AgentId)}'...");

                if (ParameterSetName == ParamSet_Agent)
                {
                    authorizedAgent = service.Authorize(Agent.AgentId);
                }
                else
                {
                    authorizedAgent = service.Authorize(AgentId);
                }

                WriteVerbose($"Agent authorized successfully");

                // Output the authorized agent.
                WriteObject(authorizedAgent);
            }
            catch (Exception ex)
            {
                // Any failure from the service is wrapped in an ErrorRecord with id "-1" and
                // category InvalidResult. WriteError reports it without ending the cmdlet, and no
                // agent is written to the output in that case.
                ErrorRecord error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(error);
            }
        }
    }
}
