using System;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Continua.Web
{
    /// <summary>
    /// Puts the page's breadcrumbs (title, url) into ViewData["breadcrumbs"] for the layout: the
    /// parent first (an action of the same controller, or a "*Section" without a link), then the
    /// page itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class BreadcrumbAttribute : ActionFilterAttribute
    {
        public BreadcrumbAttribute(string title, string parent = null)
        {
            Title = title;
            Parent = parent;
        }

        public string Title { get; private set; }
        public string Parent { get; private set; }

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var crumbs = new List<KeyValuePair<string, string>>();
            if (Parent != null && Parent.StartsWith("*"))
            {
                crumbs.Add(new KeyValuePair<string, string>(Parent.Substring(1), null));
            }
            else if (Parent != null)
            {
                var url = new UrlHelper(filterContext.RequestContext);
                crumbs.Add(new KeyValuePair<string, string>(Parent, url.Action(Parent)));
            }
            crumbs.Add(new KeyValuePair<string, string>(Title, null));
            filterContext.Controller.ViewData["breadcrumbs"] = crumbs;
        }
    }
}
