using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    public interface IIssueService
    {
        IEnumerable<IssueConnectorDTO> GetIssueConnectors();
        IssueConnectorDTO CreateIssueConnector(IssueConnectorDTO connector);

        /// <summary>
        /// Updates the connector of the same name.
        /// </summary>
        IssueConnectorDTO UpdateIssueConnector(IssueConnectorDTO connector);
    }
}
