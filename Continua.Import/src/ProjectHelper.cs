/*
 * Returns the Continua project for a name, creating it when none exists. The name is first
 * normalised and cut to 128 characters. It is then compared, ignoring case, against every existing
 * project before a new one is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Extensions;
using Continua.Plugins.DTO;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Import
{
    public class ProjectHelper : ContinuaImport
    {
        public ProjectHelper(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath) { }

        public ProjectDTO CreateOrGetProject(string projectName, string description)
        {
            if (String.IsNullOrWhiteSpace(projectName))
                return null;

            var newProjectName = Common.EnsureValidNameWithSpaces(projectName).SafeSubstring(0, 128); //Max length of project name
            // The slug comes from the shortened name, so it matches the name that is actually
            // saved.
            var slug = newProjectName.Slugify();

            // The rename is logged so the user can link the created project back to the source
            // name.
            if (newProjectName != projectName)
                Log.WriteLine("Project with name '{0}' was renamed to '{1}' to fit required name format.", projectName, newProjectName);

            IEnumerable<ProjectDTO> projects = null;
            this.With<IProjectService>(x => projects = x.GetProjects());
            //Grab the one project that matches the project string provided, regardless
            //of whether it matches case or not.
            var project = projects?.FirstOrDefault(proj => proj.Name.Equals(newProjectName, StringComparison.OrdinalIgnoreCase));

            // For example, requesting "web app" when "Web App" exists returns the existing
            // project. The description passed in is not applied to it.
            if (project != null)
                return project;

            try
            {
                project = new ProjectDTO(newProjectName, description);
                project.Slug = slug;
                
                // On failure the error is logged and null is returned.
                this.With<IProjectService>(x => project = x.AddProject(project));
                if (project != null)
                    Log.WriteLine("Created project '{0}'.", project.Name);
            }
            catch (Exception e)
            {
                Log.WriteLine("Unable to create project '{0}'. The following error occurred: {1}", newProjectName, e.Message);
                return null;
            }

            return project;
        }
    }
}
