// Stand-in server (see Program.cs): the operations of IIssueService that the parts call.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace ContinuaServer
{
    public class IssueService
    {
        private readonly ServerState _state;

        public IssueService(ServerState state)
        {
            _state = state;
        }

        public IEnumerable<IssueConnectorDTO> GetIssueConnectors()
        {
            _state.RequireUser();
            return _state.IssueConnectors;
        }

        public IssueConnectorDTO CreateIssueConnector(IssueConnectorDTO connector)
        {
            _state.RequireUser();
            if (string.IsNullOrWhiteSpace(connector.Name))
                throw new ArgumentException("An issue connector name is required.");
            if (Find(connector.Name) != null)
                throw new InvalidOperationException($"An issue connector named '{connector.Name}' already exists.");
            _state.IssueConnectors.Add(connector);
            return connector;
        }

        public IssueConnectorDTO UpdateIssueConnector(IssueConnectorDTO connector)
        {
            _state.RequireUser();
            var stored = Find(connector.Name);
            if (stored == null)
                throw new InvalidOperationException($"Issue connector '{connector.Name}' does not exist.");
            stored.ServerURL = connector.ServerURL;
            stored.Regex = connector.Regex;
            if (!string.IsNullOrEmpty(connector.NewName))
                stored.Name = connector.NewName;
            return stored;
        }

        private IssueConnectorDTO Find(string name)
        {
            return _state.IssueConnectors.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
