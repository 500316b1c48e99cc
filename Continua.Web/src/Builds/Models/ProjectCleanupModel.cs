using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    public class ProjectCleanupModel
    {
        public ProjectDTO Project { get; set; }
        public BuildCleanupPolicyDTO CleanupPolicy { get; set; }
    }
}
