using System.Web.Mvc;

namespace Continua.Web.Areas.Administration
{
    public class AdministrationAreaRegistration : AreaRegistration
    {
        public override string AreaName
        {
            get { return "Administration"; }
        }

        public override void RegisterArea(AreaRegistrationContext context)
        {
            context.MapRoute("Administration_default", "Administration/{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
            context.MapRoute("Administration_slug_default", "Administration/ci/{slug}/{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
        }
    }
}
