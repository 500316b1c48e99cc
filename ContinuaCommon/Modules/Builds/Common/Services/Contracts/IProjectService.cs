/*
 * Contract for listing, finding, adding, changing, deleting and cloning projects, all exchanged as
 * ProjectDTO values or their ids.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    public interface IProjectService
    {
        IEnumerable<ProjectDTO> GetProjects();

        /// <summary>
        /// The projects with the given names; with no name given, every project.
        /// </summary>
        IEnumerable<ProjectDTO> GetProjects(string[] names);

        ProjectDTO GetProjectByName(string name);
        ProjectDTO AddProject(ProjectDTO project);
        ProjectDTO UpdateProject(ProjectDTO project);
        void DeleteProject(Guid id);

        /// <summary>
        /// Paging carries the 1-based page, page size, sort and filter; the result holds only that
        /// page's items plus the count across all pages.
        /// </summary>
        PageableEnumeration<ProjectDTO> GetProjectsPaged(Paging paging);
        ProjectDTO GetProjectBySlug(string slug, bool includeVariables, bool? includeArchived);
        ProjectDTO UpdateProjectAndConfigurations(ProjectDTO project);
        IEnumerable<SecurableEntityDTO> GetAllNotArchivedProjectsAsSecurableEntities();
        /// <summary>
        /// Each RepositoryCloneActionDTO names one repository by id and says whether the clone
        /// copies it or shares it.
        /// </summary>
        ProjectDTO CloneProject(Guid projectId, string newProjectName, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions);
    }
}
