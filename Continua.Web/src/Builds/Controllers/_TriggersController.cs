/*
 * Serves the administration page that lists CI triggers: the GET action renders the page, the POST
 * Index returns one page of triggers as JSON rows for a client-side grid, and SetEnabled switches
 * a single trigger on or off. Every action first requires the Administration.ManageCIServer
 * permission and reaches the data through buffered IConfigurationService calls, and dates are
 * shifted to the client's time zone before display.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Web.Mvc;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Web.Builds.Models;
using Continua.Web.Utils;

namespace Continua.Web.Builds.Controllers
{
    /// <summary>
    /// Modification of the TriggersController that can move to the ManageCI module once it's extended
    /// </summary>
    public class _TriggersController : AdministrationController
    {
        // GET: Trigger
        [HttpGet]
        [Breadcrumb("Triggers", "*Administration")]
        public ActionResult Index()
        {
            try
            {
                // Set before the permission check so the view still has an empty list when
                // RequirePermission or the service call throws and the exception is handled below.
                ViewBag.Triggers = PageableEnumeration<TriggerDTO>.Empty;

                RequirePermission("Administration.ManageCIServer");

                Paging paging = Paging.Default;
                // An optional filter query parameter narrows the default paging; without it the
                // default paging is used unchanged.
                string filterString = Request.QueryString["filter"];
                if (!String.IsNullOrEmpty(filterString))
                {
                    paging.Filter = filterString;
                }

                With<IConfigurationService>(x => ViewBag.Triggers = x.GetTriggersPaged(null, paging), TransferMode.Buffered);

                ViewBag.TimeZoneOffsetInfo = TimeZoneOffsetInfo;

                // The trigger list travels in ViewBag; the model passed here is an empty
                // enumeration.
                return View(new PageableEnumeration<TriggerDTO>());

            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            // Reached only after HandleException, rendering the page with whatever ViewBag values
            // were set before the failure.
            return View(new PageableEnumeration<TriggerDTO>());
        }

        // GET: Trigger
        [HttpPost]
        public ActionResult Index(int? page, int? pageSize, string sort, string filter, [ModelBinder(typeof(TriggerModelBinder))]TriggerUserDataModel userData)
        {
            try
            {
                RequirePermission("Administration.ManageCIServer");

                // A missing page and page size default to page 1 with 20 rows; sort and filter are
                // passed through as given.
                Paging paging = new Paging(page ?? 1, pageSize ?? 20, sort, filter);


                bool? enabledOnly;

                // A null userData or any value other than enabled or disabled gives null, meaning
                // no enabled filter.
                switch (userData?.EnabledFilter)
                {
                    case "enabled":
                        enabledOnly = true;
                        break;
                    case "disabled":
                        enabledOnly = false;
                        break;
                    default:
                        enabledOnly = null;
                        break;
                }

                var triggers = PageableEnumeration<TriggerDTO>.Empty;

                With<IConfigurationService>(x =>
                {
                    // Replaces the empty default; if the call fails the exception is handled below
                    // and no rows are returned.
                    triggers = x.GetTriggersPaged(null, paging, enabledOnly: enabledOnly);
                }, TransferMode.Buffered);

                // Each trigger becomes a flat row, and total comes from TotalCount rather than the
                // number of rows, so the grid can show paging.
                return Json(new
                {
                    rows = from t in triggers
                           let lastExecuted = t.LastExecuted.ToClientTime(TimeZoneOffsetInfo)
                           let lastModified = t.LastModified.ToClientTime(TimeZoneOffsetInfo)
                           select
                               new
                               {
                                   // Missing related data never fails the row: a null plug-in
                                   // shows Unknown, a null configuration or project gives empty
                                   // strings and a null ConfigurationId, and a null LastExecuted
                                   // or LastModified shows Never instead of a short date and time.
                                   t.Id,
                                   Plugin = t.PlugIn?.Name ?? "Unknown",
                                   t.Name,
                                   Description = DatePickerUtils.FormatStringWithDate(TimeZoneOffsetInfo, t.Description),
                                   t.Enabled,
                                   Executed = t.LastExecuted.ToHumanizedSummary(TimeZoneOffsetInfo),
                                   ExecutedDate = lastExecuted.HasValue
                                       ? $"{lastExecuted.Value.ToShortDateString()} {lastExecuted.Value.ToShortTimeString()}"
                                       : "Never",
                                   Modified = t.LastModified.ToHumanizedSummary(TimeZoneOffsetInfo),
                                   ModifiedDate = lastModified.HasValue
                                       ? $"{lastModified.Value.ToShortDateString()} {lastModified.Value.ToShortTimeString()}"
                                       : "Never",
                                   Configuration = t.Configuration != null ? t.Configuration.Name : "",
                                   ConfigurationId = t.Configuration != null ? (Guid?)t.Configuration.Id : null,
                                   ProjectName= t.Project != null ? t.Project.Name : "",
                                   ProjectSlug = t.Project != null ? t.Project.Slug : ""
                               },
                    total = triggers.TotalCount
                });
            }
            catch (Exception ex)
            {
                // Errors, including a missing permission, come back as JSON so the grid can report
                // them.
                return Json(HandleAjaxException(ex));
            }
        }

        // POST: Trigger
        [HttpPost]
        public ActionResult SetEnabled(Guid id, bool enabled)
        {
            try
            {
                // The trigger is changed only after the permission check passes; a failure in
                // either returns a JSON error instead of Success.
                RequirePermission("Administration.ManageCIServer");

                With<IConfigurationService>(x =>
                {
                    x.SetTriggerEnabled(id, enabled);
                }, TransferMode.Buffered);

                return Json(new
                {
                    Success = true
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }
    }
}
