/*
 * Finds or creates build projects through the project service for cmdlets. GetProjects resolves a
 * project object, a case-insensitive wildcard and a comma-separated name list against one fetched
 * project list, in that order. It skips repeats and either throws ContinuaCmdletException or
 * writes a warning for names it can't find. CreateOrGetProject looks a project up by exact name
 * and adds it to the service only when it is absent, logging the creation.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using IO = System.IO;
using Contracts = Continua.Modules.Builds.Common.Services.Contracts;

namespace Continua.Powershell
{
    public static class ProjectCommon
    {
        public static IEnumerable<ProjectDTO> GetProjects(Cmdlet cmdlet, Contracts.IProjectService service, ProjectDTO projectDto = null,
            string projectName = null, string projectList = null, bool ignoreFailures = false)
        {
            var allProjects = service.GetProjects();
            var projects = new List<ProjectDTO>();
            if (projectDto != null)
            {
                // A project whose Id is not in the service list adds nothing and produces no
                // warning.
                var proj = allProjects.FirstOrDefault(p => p.Id == projectDto.Id);
                projects.AddIfNotNull(proj);
            }

            if (!string.IsNullOrEmpty(projectName))
            {
                var namePattern = new WildcardPattern(projectName, WildcardOptions.IgnoreCase);
#pragma warning disable CS0618 // Type or member is obsolete
                // Projects already added from projectDto are left out of the wildcard matches.
                projects.AddRange(allProjects.Where(project => !projects.Contains(project) && namePattern.IsMatch(project.Name)));
#pragma warning restore CS0618 // Type or member is obsolete
            }

            if (!string.IsNullOrEmpty(projectList))
            {
                // Blank entries between commas are dropped, but an entry of only spaces is trimmed
                // to an empty name and reported as not found.
                projectList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Each(name =>
                {
                    try
                    {
#pragma warning disable CS0618 // Type or member is obsolete
                        var p = allProjects.FirstOrDefault(proj => string.Compare(proj.Name, name.Trim(), true) == 0);
#pragma warning restore CS0618 // Type or member is obsolete
                        if (!projects.Contains(p))
                        {
                            projects.AddIfNotNull(p);
                        }
                        if (p == null)
                        {
                            if (ignoreFailures)
                            {
                                cmdlet.WriteWarning($"Could not find project '{name.Trim()}'");
                            }
                            else
                                throw new ContinuaCmdletException($"Could not find project '{name.Trim()}'");
                        }
                    }
                    catch
                    {
                        // With ignoreFailures, any lookup exception becomes a warning and the
                        // remaining names are still tried. Otherwise the first failure ends the
                        // whole call.
                        if (!ignoreFailures)
                        {
                            throw;
                        }
                        cmdlet.WriteWarning($"Could not find project '{name.Trim()}'");
                    }
                });
            }
            return projects.AsEnumerable();
        }

        public static ProjectDTO CreateOrGetProject(Contracts.IProjectService service, string projectName, string slug,
            string description, IO.StreamWriter log)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            // This is an exact, case-sensitive comparison, unlike GetProjects. An existing "Web"
            // project is therefore not found for "web", and a second project would be created.
            var project = service.GetProjects().FirstOrDefault(proj => proj.Name == projectName);
#pragma warning restore CS0618 // Type or member is obsolete
            if (project == null)
            {
                // The slug is set before AddProject so that it is sent with the new project. The
                // returned DTO replaces the local one, so the caller receives the service's stored
                // copy.
                project = new ProjectDTO(projectName, description);
                project.Slug = slug;
                project = service.AddProject(project);
                // The log is written to only on creation; when an existing project is returned,
                // slug, description and log are not used.
                log.WriteLine($"Created project '{project.Name}'.");
            }
            return project;
        }
    }
}
