using System;
using System.Web.Mvc;
using System.Web.Security;
using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.Contracts;

namespace Continua.Web.Controllers
{
    /// <summary>
    /// Forms sign-in: the server checks the name and password; the cookie then carries the user
    /// name, under which every service call is made.
    /// </summary>
    public class AccountController : ContinuaController
    {
        [HttpGet]
        public ActionResult LogOn(string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View();
        }

        [HttpPost]
        public ActionResult LogOn(string userName, string password, string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            try
            {
                AuthenticationResponse response = null;
                With<IMembershipService>(x => response = x.Authenticate(userName, password));
                if (response.Result != AuthenticationResult.Success)
                {
                    ViewData["errors"] = new System.Collections.Generic.List<string> { "The user name or password is incorrect." };
                    return View();
                }
                FormsAuthentication.SetAuthCookie(response.AuthenticatedUserName, false);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                return View();
            }
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : Url.Content("~/"));
        }
    }
}
