using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;
using Continua.Plugins.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// A source repository: the repository plug-in (Git, Subversion, …) with its properties, and
    /// its scope (global, one project, or one configuration).
    /// </summary>
    public class RepositoryDTO : DataTransferObject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PlugInDTO PlugIn { get; set; }
        public string IssueTrackerName { get; set; }
        public EntityDTO Project { get; set; }
        public EntityDTO Configuration { get; set; }
        public List<DisabledTimeDTO> DisabledTimes { get; set; } = new List<DisabledTimeDTO>();

        /// <summary>
        /// How often the repository is polled, in seconds.
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// Ant patterns of files whose changes are ignored, one a line.
        /// </summary>
        public string ExcludePatterns { get; set; }

        public bool SkipValidation { get; set; }
        public bool Enabled { get; set; }

        public EntityDTO ToEntityDTO()
        {
            return new EntityDTO(Id, Name);
        }
    }
}
