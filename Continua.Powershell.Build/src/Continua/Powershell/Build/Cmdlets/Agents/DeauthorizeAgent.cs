/*
 * Deauthorizes one build agent through the agent registration service and writes the agent record
 * that the service returns to the pipeline. The agent is given either as a RegisteredAgentDTO or
 * as its Guid id, in separate parameter sets. Both sets reduce to a single Guid passed to
 * Deauthorize. Exceptions are caught and written as non-terminating errors, so a failure does not
 * stop a pipeline that processes several agents.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Powershell.Cmdlets;
using System;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Agents
{
    /// <summary>
    /// DeauthorizeAgent
    /// Deauthorize an agent so it will stop accepting new builds.
    /// 
    /// E.g:
    ///  - Deauthorize-Agent -Agent $agent
    ///  - Deauthorize-Agent -AgentId $agentId
    /// </summary>
    [Cmdlet("Deauthorize", NounsBuild.Agent, DefaultParameterSetName = ParamSet_Agent)]
    public class DeauthorizeAgent : ServiceCmdlet<IAgentRegistrationService>
    {
        /// <summary>
        /// These strings must match the ParameterSetName values on the two mandatory parameters.
        /// PowerShell uses them to tell which input was supplied, and it defaults to Agent when the
        /// choice is ambiguous.
        /// </summary>
        private const string ParamSet_Agent = "Agent";
        private const string ParamSet_AgentId = "AgentId";

        public override string CmdletName { get { return "Deauthorize-Agent"; } }

        [Parameter(
            Mandatory = true,
            ParameterSetName = ParamSet_Agent,
            HelpMessage = "The RegisteredAgentDTO for the agent to deauthorize.")]
        [ValidateNotNullOrEmpty]
        public RegisteredAgentDTO Agent { get; set; }

        [Parameter(
            Mandatory = true,
            ParameterSetName = ParamSet_AgentId,
            HelpMessage = "The Id of the agent to deauthorize.")]
        [ValidateNotNullOrEmpty]
        public Guid AgentId { get; set; }

        protected override void ExecuteService(IAgentRegistrationService service)
        {
            try
            {
                RegisteredAgentSlimDTO deauthorizedAgent = null;

                // The id shown here is chosen by the same test as the call below, so the verbose
                // output matches the agent that is actually deauthorized.
                WriteVerbose($"Deauthorizing agent with id '{(ParameterSetName == ParamSet_Agent ? Agent.AgentId : AgentId)}'...");

                if (ParameterSetName == ParamSet_Agent)
                {
                    deauthorizedAgent = service.Deauthorize(Agent.AgentId);
                }
                else
                {
                    deauthorizedAgent = service.Deauthorize(AgentId);
                }

                WriteVerbose($"Agent deauthorized successfully");

                // Output the deauthorized agent.
                WriteObject(deauthorizedAgent);
            }
            catch (Exception ex)
            {
                // The error id "-1" and category InvalidResult are used for every failure,
                // whatever exception the service throws. The original exception is kept inside the
                // ErrorRecord for inspection.
                ErrorRecord error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(error);
            }
        }
    }
}
