using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// A build of a configuration; BuildNumber counts the builds of that configuration.
    /// </summary>
    public class BuildDTO : DataTransferObject
    {
        public int Id { get; set; }
        public int BuildNumber { get; set; }
        public EntityDTO Configuration { get; set; }
        public BuildState State { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// The state in one word for the page: "queued", "stopped", ...
        /// </summary>
        public string SummaryState => State.ToString().ToLowerInvariant();
    }
}
