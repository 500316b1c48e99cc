using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Web.Builds.Models;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Base of the wizard pages that edit a project and its parts.
    /// </summary>
    public class WizardController : BuildsModuleController
    {
        /// <summary>
        /// The project with this slug, with the caller's permissions on it; null for an empty or
        /// unknown slug.
        /// </summary>
        protected ProjectDTO GetProjectDTO(string slug)
        {
            if (string.IsNullOrEmpty(slug))
                return null;
            ProjectDTO project = null;
            With<IProjectService>(x => project = x.GetProjectBySlug(slug, false, null));
            return project;
        }

        /// <summary>
        /// The caller's server-wide permissions.
        /// </summary>
        protected IEnumerable<PermissionDTO> GetPermissions()
        {
            IEnumerable<PermissionDTO> permissions = null;
            With<IMembershipService>(x => permissions = x.GetPermissionsForCurrentUser().ToList());
            return permissions;
        }

        protected RepositoryModel GenerateRepositoryModel(RepositoryDTO repository, bool canEdit, bool canCheck)
        {
            return new RepositoryModel
            {
                Id = repository.Id,
                Name = repository.Name,
                PlugInName = repository.PlugIn != null ? repository.PlugIn.Name : null,
                Scope = repository.Project == null ? "Global" : repository.Configuration == null ? "Project" : "Configuration",
                ConfigurationId = repository.Configuration != null ? (System.Guid?)repository.Configuration.Id : null,
                ConfigurationName = repository.Configuration != null ? repository.Configuration.Name : null,
                CanEdit = canEdit,
                CanCheck = canCheck
            };
        }

        /// <summary>
        /// The address the repositories page posts to for a repository check.
        /// </summary>
        protected string GetRepositoryPollUrl()
        {
            return Url.Action("CheckRepository", "Repositories", new { area = "" });
        }
    }
}
