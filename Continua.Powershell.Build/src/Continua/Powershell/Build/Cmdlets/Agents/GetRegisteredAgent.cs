/*
 * Fetches all registered agents from the registration service, narrows them by state switches and
 * an optional hostname wildcard, and writes each remaining agent to the pipeline. FilterByState
 * handles three independent groups: online/offline, authorized/unauthorized and faulted. Each
 * active group adds another Where, so the filters combine with AND. All filters are deferred LINQ
 * queries that run only when WriteObject enumerates the result inside the try block. A failure
 * during filtering is therefore reported the same way as a failure from the service.
 */
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Powershell.Cmdlets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Continua.Powershell.Build.Cmdlets.Agents
{
    /// <summary>
    /// GetRegisteredAgent
    /// Retrieves the list of registered agents.
    /// 
    /// E.g:
    ///  - Get-RegisteredAgent -Online
    ///  - Get-RegisteredAgent -Faulted
    ///  - Get-RegisteredAgent -Unauthorized
    ///  - Get-RegisteredAgent -Authorized -Offline
    /// </summary>
    [Cmdlet(VerbsCommon.Get, NounsBuild.RegisteredAgent)]
    public class GetRegisteredAgent : ServiceCmdlet<IAgentRegistrationService>
    {
        /// <summary>
        /// Backing fields for the switch parameters. They all start false, so with no switches
        /// FilterByState returns the list unchanged.
        /// </summary>
        private bool _onlineAgent = false;
        private bool _offlineAgent = false;
        private bool _authorizedAgent = false;
        private bool _unauthorizedAgent = false;
        private bool _faultedAgent = false;

        public override string CmdletName { get { return "Get-RegisteredAgent"; } }

        [Parameter(
            HelpMessage = "Only returns agents that are online.")]
        public SwitchParameter Online
        {
            get { return _onlineAgent; }
            set { _onlineAgent = value; }
        }

        [Parameter(
            HelpMessage = "Only return agents that are offline.")]
        public SwitchParameter Offline
        {
            get { return _offlineAgent; }
            set { _offlineAgent = value; }
        }

        [Parameter(
            HelpMessage = "Only return agents that are authorized.")]
        public SwitchParameter Authorized
        {
            get { return _authorizedAgent; }
            set { _authorizedAgent = value; }
        }

        [Parameter(
            HelpMessage = "Only return agents that are not authorized.")]
        public SwitchParameter Unauthorized
        {
            get { return _unauthorizedAgent; }
            set { _unauthorizedAgent = value; }
        }

        [Parameter(
            HelpMessage = "Only return agents that are faulted.")]
        public SwitchParameter Faulted
        {
            get { return _faultedAgent; }
            set { _faultedAgent = value; }
        }
        
        /// <summary>
        /// Matched as a case-insensitive PowerShell wildcard. For example, "build*" keeps agents
        /// named "BUILD-01" and "build2", while a value with no wildcard characters must equal the
        /// whole hostname apart from case.
        /// </summary>
        [Parameter(
            HelpMessage = "Filter the agents by hostname.")]
        [ValidateNotNullOrEmpty]
        public string Hostname { get; set; }

        protected override void ExecuteService(IAgentRegistrationService service)
        {
            try
            {
                IEnumerable<RegisteredAgentDTO> agentList = service.GetRegisteredAgents(false);

                // State filters are added before the hostname filter. Both are deferred and both
                // only remove items, so their order does not change which agents are returned.
                agentList = FilterByState(agentList);

                if(!string.IsNullOrEmpty(Hostname))
                {
                    WriteVerbose($"Filtering agent list where name matches '{Hostname}'");
                    //Make a pattern to match around the search filter
                    WildcardPattern namePattern = new WildcardPattern(Hostname, WildcardOptions.IgnoreCase);

                    agentList = agentList.Where(
                        (RegisteredAgentDTO agent) =>
                        {
                            return namePattern.IsMatch(agent.Hostname);
                        }
                        );
                }

                // Output the registered agents.
                WriteObject(agentList, true);
            }
            catch (Exception ex)
            {
                ErrorRecord error = new ErrorRecord(ex, "-1", ErrorCategory.InvalidResult, null);
                WriteError(error);
            }
        }

        private IEnumerable<RegisteredAgentDTO> FilterByState(IEnumerable<RegisteredAgentDTO> agentList)
        {
            // Within each pair, only a single switch narrows the list. When both switches are set,
            // that pair applies no filter and a warning is written instead.
            if( _onlineAgent || _offlineAgent)
            {
                WriteVerbose($"Filtering agent list for only agents that are {(_onlineAgent ? "online" : "offline")}");

                if (_onlineAgent && _offlineAgent)
                {
                    WriteWarning(
                        @"Cannot use Online and Offline switches together. 
                        Both online and offline agents will be retrieved.");
                }
                else if (_onlineAgent)
                {
                    // HasFlag tests Status as a bit-flag value, so an agent whose Status combines
                    // Online with other flags still matches.
                    agentList = agentList.Where(
                        (RegisteredAgentDTO a) => { return a.Status.HasFlag(AgentStatus.Online); });
                }
                else if (_offlineAgent)
                {
                    agentList = agentList.Where(
                        (RegisteredAgentDTO a) => { return a.Status.HasFlag(AgentStatus.Offline); });
                }
            }

            // This group stacks on the online/offline result. For example, -Authorized -Offline
            // keeps only agents whose Status carries both the Authorized and Offline flags.
            if (_authorizedAgent || _unauthorizedAgent)
            {
                WriteVerbose($"Filtering agent list for only agents that are {(_authorizedAgent ? "authorized" : "unauthorized")}");

                if (_authorizedAgent && _unauthorizedAgent)
                {
                    WriteWarning(
                        @"Cannot use Authorized and Unauthorized switches together. 
                        Both authorized and unauthorized agents will be retrieved.");
                }
                else if (_authorizedAgent)
                {
                    agentList = agentList.Where(
                        (RegisteredAgentDTO a) => { return a.Status.HasFlag(AgentStatus.Authorized); });
                }
                else if (_unauthorizedAgent)
                {
                    agentList = agentList.Where(
                        (RegisteredAgentDTO a) => { return a.Status.HasFlag(AgentStatus.UnAuthorized); });
                }
            }

            // The faulted filter has no opposite switch. It is applied on top of whatever the
            // earlier groups left.
            if (_faultedAgent)
            {
                WriteVerbose($"Filtering agent list for only agents that are have faulted");
                agentList = agentList.Where(
                        (RegisteredAgentDTO a) => { return a.Status.HasFlag(AgentStatus.Faulted); });
            }

            return agentList;
        }
    }
}
