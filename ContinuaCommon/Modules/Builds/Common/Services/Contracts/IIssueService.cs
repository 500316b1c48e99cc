using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    public interface IIssueService
    {
        IEnumerable<IssueConnectorDTO> GetIssueConnectors();
        IssueConnectorDTO CreateIssueConnector(IssueConnectorDTO connector);

        /// <summary>
        /// Updates the connector of the same name, and renames it when NewName is set.
        /// </summary>
        IssueConnectorDTO UpdateIssueConnector(IssueConnectorDTO connector);
    }
}
