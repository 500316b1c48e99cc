using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Web;
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.WCF.Client;
using Continua.Web.Models;
using Continua.Web.Utils;
using Continua.Web.Utils.Security;

namespace Continua.Web
{
    /// <summary>
    /// Base of the web UI's controllers: calls the server's services as the signed-in user, checks
    /// permissions, and carries errors to the page (ViewData "errors") or to the next page
    /// (TempData "flash").
    /// </summary>
    public abstract class ContinuaController : Controller
    {
        private ProjectDTO _currentProject;
        private bool _currentProjectLoaded;

        protected void With<T>(Action<T> action) where T : class
        {
            With(action, TransferMode.Streamed);
        }

        protected void With<T>(Action<T> action, TransferMode transferMode) where T : class
        {
            using (var client = ServiceClientFactory<T>.CreateClient(User.Identity, transferMode: transferMode))
            {
                action(client.Proxy);
            }
        }

        protected bool IsAjaxRequest
        {
            get { return Request.IsAjaxRequest(); }
        }

        /// <summary>
        /// The slug of the project in the route, if any.
        /// </summary>
        protected string Slug
        {
            get { return RouteData.Values["slug"] as string; }
        }

        protected TimeZoneOffsetInfo TimeZoneOffsetInfo
        {
            get { return TimeZoneOffsetInfo.FromRequest(Request); }
        }

        /// <summary>
        /// The project named by the route's slug, with the caller's permissions on it; null when
        /// there is no slug or no such project.
        /// </summary>
        protected ProjectDTO CurrentProject()
        {
            if (!_currentProjectLoaded && !String.IsNullOrEmpty(Slug))
            {
                With<IProjectService>(x => _currentProject = x.GetProjectBySlug(Slug, false, null));
                _currentProjectLoaded = true;
            }
            return _currentProject;
        }

        protected Guid CurrentProjectId
        {
            get
            {
                var project = CurrentProject();
                return project != null ? project.Id : Guid.Empty;
            }
        }

        protected bool HasPermission(string permission)
        {
            var userName = User.Identity.Name;
            var permissions = PrincipleCache.Default.GetPermissions(userName, () =>
            {
                IEnumerable<PermissionDTO> result = null;
                With<IMembershipService>(x => result = x.GetPermissionsForCurrentUser().ToList());
                return result;
            });
            return Contains(permissions, permission);
        }

        protected bool HasPermission(ProjectDTO project, string permission)
        {
            return project != null && Contains(project.Permissions, permission);
        }

        protected bool HasPermission(ConfigurationDTO configuration, string permission)
        {
            return configuration != null && Contains(configuration.Permissions, permission);
        }

        protected bool HasPermission(SecurableEntityDTO entity, string permission)
        {
            return entity != null && Contains(entity.Permissions, permission);
        }

        protected void RequirePermission(string permission)
        {
            if (!Request.IsAuthenticated || !HasPermission(permission))
                throw Refused(permission);
        }

        protected void RequirePermission(ProjectDTO project, string permission)
        {
            if (!HasPermission(project, permission))
                throw Refused(permission);
        }

        protected void RequirePermissions(params string[] permissions)
        {
            foreach (var permission in permissions)
            {
                RequirePermission(permission);
            }
        }

        /// <summary>
        /// Shows the error on the page this request renders.
        /// </summary>
        protected void HandleException(Exception ex)
        {
            Trace.TraceError(ex.ToString());
            var errors = (List<string>)(ViewData["errors"] ?? new List<string>());
            errors.Add(ex.Message);
            ViewData["errors"] = errors;
        }

        /// <summary>
        /// The error as the reply to an ajax call; with sendToFlashMessage it is also shown on the
        /// next page rendered.
        /// </summary>
        protected AjaxError HandleAjaxException(Exception ex, bool gridRequest = false, bool sendToFlashMessage = false, bool logException = false)
        {
            if (logException)
                Trace.TraceError(ex.ToString());
            if (sendToFlashMessage)
                TempData["flash"] = ex.Message;
            return new AjaxError(ex.Message);
        }

        private static bool Contains(IEnumerable<PermissionDTO> permissions, string permission)
        {
            return permissions != null && permissions.Any(p => p.Name == permission);
        }

        private HttpException Refused(string permission)
        {
            if (!Request.IsAuthenticated)
                return new HttpException(401, "Please sign in.");
            return new HttpException(403, String.Format("You do not have the '{0}' permission.", permission));
        }
    }
}
