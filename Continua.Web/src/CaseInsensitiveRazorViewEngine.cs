using System;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using System.Web.Mvc;

namespace Continua.Web
{
    /// <summary>
    /// The Razor view engine for a case-sensitive file system: a view is found whatever the case
    /// of the action and controller names in the URL.
    /// </summary>
    public class CaseInsensitiveRazorViewEngine : RazorViewEngine
    {
        protected override bool FileExists(ControllerContext controllerContext, string virtualPath)
        {
            return Resolve(virtualPath) != null;
        }

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
        {
            return base.CreateView(controllerContext, Resolve(viewPath) ?? viewPath, masterPath);
        }

        protected override IView CreatePartialView(ControllerContext controllerContext, string partialPath)
        {
            return base.CreatePartialView(controllerContext, Resolve(partialPath) ?? partialPath);
        }

        private static string Resolve(string virtualPath)
        {
            var parts = virtualPath.TrimStart('~', '/').Split('/');
            var directory = HostingEnvironment.ApplicationPhysicalPath;
            var resolved = "~";
            foreach (var part in parts)
            {
                var match = Directory.EnumerateFileSystemEntries(directory)
                    .FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    return null;
                directory = match;
                resolved += "/" + Path.GetFileName(match);
            }
            return resolved;
        }
    }
}
