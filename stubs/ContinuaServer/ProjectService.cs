// Stand-in server (see Program.cs): the operations of IProjectService that the parts call.
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Extensions;

namespace ContinuaServer
{
    public class ProjectService
    {
        private readonly ServerState _state;

        public ProjectService(ServerState state)
        {
            _state = state;
        }

        public IEnumerable<ProjectDTO> GetProjects()
        {
            _state.RequireUser();
            return _state.Projects;
        }

        public IEnumerable<ProjectDTO> GetProjects(string[] names)
        {
            _state.RequireUser();
            return names.Length == 0 ? _state.Projects : _state.Projects.Where(p => names.Contains(p.Name, StringComparer.OrdinalIgnoreCase));
        }

        public ProjectDTO GetProjectByName(string name)
        {
            _state.RequireUser();
            var project = _state.Projects.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            if (project == null)
                throw new InvalidOperationException($"Project '{name}' does not exist.");
            return project;
        }

        public ProjectDTO AddProject(ProjectDTO project)
        {
            _state.RequireUser();
            project.Id = Guid.NewGuid();
            CheckName(project);
            _state.Projects.Add(project);
            return project;
        }

        public ProjectDTO UpdateProject(ProjectDTO project)
        {
            _state.RequireUser();
            var index = _state.Projects.FindIndex(p => p.Id == project.Id);
            if (index < 0)
                throw new InvalidOperationException($"Project '{project.Name}' does not exist.");
            CheckName(project);
            project.Variables.Where(v => v.Id == Guid.Empty).ToList().ForEach(v => v.Id = Guid.NewGuid());
            _state.Projects[index] = project;
            return project;
        }

        public void DeleteProject(Guid id)
        {
            _state.RequireUser();
            if (_state.Projects.RemoveAll(p => p.Id == id) == 0)
                throw new InvalidOperationException("The project does not exist.");
        }

        public PageableEnumeration<ProjectDTO> GetProjectsPaged(Paging paging)
        {
            _state.RequireUser();
            var projects = _state.Projects
                .Where(p => string.IsNullOrEmpty(paging.Filter) || p.Name.IndexOf(paging.Filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var pageSize = Math.Max(1, paging.PageSize);
            return new PageableEnumeration<ProjectDTO>(projects.Skip((Math.Max(1, paging.Page) - 1) * pageSize).Take(pageSize), projects.Count);
        }

        /// <summary>
        /// The project with the caller's permissions on it, or null when no project has the slug.
        /// </summary>
        public ProjectDTO GetProjectBySlug(string slug, bool includeVariables, bool? includeArchived)
        {
            _state.RequireUser();
            var project = _state.Projects.FirstOrDefault(p => string.Equals(p.Slug, slug, StringComparison.OrdinalIgnoreCase));
            if (project == null)
                return null;
            var copy = ServerState.Copy(project);
            if (!includeVariables)
                copy.Variables.Clear();
            copy.Permissions = _state.PermissionsOf(project.Id);
            return copy;
        }

        /// <summary>
        /// Renames the project (name, slug, description) and the references its configurations hold.
        /// </summary>
        public ProjectDTO UpdateProjectAndConfigurations(ProjectDTO project)
        {
            var stored = _state.Projects.FirstOrDefault(p => p.Id == project.Id)
                ?? throw new InvalidOperationException($"Project '{project.Name}' does not exist.");
            _state.RequirePermission(stored.Id, "Projects.Edit");
            CheckName(project);
            stored.Name = project.Name;
            stored.Slug = project.Slug;
            stored.Description = project.Description;
            foreach (var configuration in _state.Configurations.Where(c => c.Project?.Id == stored.Id))
                configuration.Project = new SecurableEntityDTO(stored.Id, stored.Name, stored.Slug);
            return stored;
        }

        public IEnumerable<SecurableEntityDTO> GetAllNotArchivedProjectsAsSecurableEntities()
        {
            _state.RequireUser();
            return _state.Projects.Select(p => new SecurableEntityDTO(p.Id, p.Name, p.Slug) { Permissions = _state.PermissionsOf(p.Id) }).ToList();
        }

        /// <summary>
        /// Copies a project with its variables and configurations under a new name. The
        /// repositories the actions name are copied for the clone, and with clonePermissions so is
        /// the project's access control list.
        /// </summary>
        public ProjectDTO CloneProject(Guid projectId, string newProjectName, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions)
        {
            _state.RequirePermission(projectId, "Projects.Create");
            var source = _state.Projects.FirstOrDefault(p => p.Id == projectId) ?? throw new InvalidOperationException("The project does not exist.");
            var clone = ServerState.Copy(source);
            clone.Id = Guid.NewGuid();
            clone.Name = newProjectName;
            clone.Slug = newProjectName.Slugify();
            clone.Variables.ForEach(v => v.Id = Guid.NewGuid());
            CheckName(clone);
            _state.Projects.Add(clone);
            foreach (var configuration in _state.Configurations.Where(c => c.Project.Id == projectId).ToList())
                _state.Configurations.Add(ServerState.CopyConfiguration(configuration, clone));
            _state.CloneRepositories(repositoryCloneActions, clone, null);
            if (clonePermissions && _state.Acls.TryGetValue(projectId, out var entries))
                _state.Acls[clone.Id] = ServerState.Copy(entries);
            return clone;
        }

        private void CheckName(ProjectDTO project)
        {
            ServerState.CheckName("project", project.Name, _state.Projects.Any(p => p.Id != project.Id && string.Equals(p.Name, project.Name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
