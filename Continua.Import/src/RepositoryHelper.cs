/*
 * Adds source repositories to Continua and changes which project a repository is scoped to,
 * logging either success or the error message. Each method returns the service's result, or null
 * when an exception is caught.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System;

namespace Continua.Import
{
    public class RepositoryHelper : ContinuaImport
    {
        public RepositoryHelper(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath) { }

        public RepositoryDTO SaveRepository(RepositoryDTO repo)
        {
            // Kept for the error line, since repo may hold the service's null result there.
            var name = repo?.Name;
            try
            {
                // Spaces are removed before saving, so "Main Repo" is stored as "MainRepo".
                repo.Name = repo.Name.Replace(" ", "");
                this.With<IRepositoryService>(x => repo = x.AddRepository(repo));
                Log.WriteLine("Created new source repository '{0}' of repository type '{1}'", repo.Name, repo.PlugIn.Name);
                return repo;
            }
            catch (Exception e)
            {
                // Logs the name as it was passed in, before the spaces were removed.
                Log.WriteLine("Unable to create new source repository '{0}': {1}", name, e.Message);
                return null;
            }
        }

        public RepositoryDTO UpdateRepositoryScope(RepositoryDTO repo, Guid? projectId)
        {
            // Kept for the error line, since repo may hold the service's null result there.
            var name = repo?.Name;
            try
            {
                // The repository is identified only by its Id, and projectId is passed through
                // unchanged.
                this.With<IRepositoryService>(x => repo = x.UpdateRepositoryScope(repo.Id, projectId, null));
                Log.WriteLine("Updated scope of source repository '{0}' of repository type '{1}'", repo.Name, repo.PlugIn.Name);
                return repo;
            }
            catch (Exception e)
            {
                Log.WriteLine("Unable to update scope of source repository '{0}': {1}",name, e.Message);
                return null;
            }
        }
    }
}
