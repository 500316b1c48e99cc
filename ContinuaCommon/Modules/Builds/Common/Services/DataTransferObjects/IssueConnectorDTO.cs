using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Links issue numbers found by Regex in changeset comments to ServerURL, whose {id} tag takes
    /// the number.
    /// </summary>
    public class IssueConnectorDTO : DataTransferObject
    {
        public string Name { get; set; }
        public string ServerURL { get; set; }
        public string Regex { get; set; }

        /// <summary>
        /// Set on an update request only: the name the connector is renamed to.
        /// </summary>
        public string NewName { get; set; }
    }
}
