using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// What the clone configuration dialog offers: the repositories to share or copy, and the
    /// projects the clone may go to.
    /// </summary>
    public class CloneConfigurationModel
    {
        public List<EntityDTO> Repositories { get; set; }
        public List<EntityDTO> ProjectRepositories { get; set; }
        public ProjectDTO CurrentProject { get; set; }
        public List<SecurableEntityDTO> OtherProjects { get; set; }
        public bool HasGlobalEditPerms { get; set; }
        public bool HasProjectEditPerms { get; set; }
    }
}
