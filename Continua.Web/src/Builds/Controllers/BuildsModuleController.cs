/*
 * Provides the shared base for build-module controllers: it remembers the configuration an action
 * is working on, and after every non-AJAX action builds the task-menu quick links from the
 * caller's permissions and passes that configuration to the view. Derived actions call
 * SetCurrentConfiguration while the action runs, so it must happen before OnActionExecuted for the
 * menu to appear. It also offers helpers that stop a build over a buffered service call, fetch a
 * configuration summary, and check submitted variable values against each variable's regular
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Continua.Common.Expressions;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Web.Builds.Models.RestModels;
using Newtonsoft.Json;

namespace Continua.Web.Builds.Controllers
{
    public class BuildsModuleController : ContinuaController
    {
        /// <summary>
        /// Set by SetCurrentConfiguration and read after the action by OnActionExecuted and
        /// GenerateTaskMenu; when it stays null no configuration menu is built and the view
        /// receives null.
        /// </summary>
        protected ConfigurationDTO _currentConfiguration;

        /// <summary>
        /// Use this to fill in any breadcrumbs and TaskMenu items.
        /// </summary>
        protected void SetCurrentConfiguration(Guid id, string name, IList<PermissionDTO> permissions, bool overrideExisting = false)
        {
            // The first caller wins: later calls are ignored unless overrideExisting is true, so
            // an action can keep an earlier choice or deliberately replace it.
            if (overrideExisting || _currentConfiguration == null)
            {
                _currentConfiguration = new ConfigurationDTO(id, name, permissions);
            }
        }

        protected override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            base.OnActionExecuted(filterContext);
            // AJAX responses get no menu, so the quick links and ViewBag.Configuration are only
            // filled for full page requests.
            if (!IsAjaxRequest)
            {
                GenerateTaskMenu(filterContext);

                ViewBag.Configuration = _currentConfiguration;
            }
        }

        protected virtual void GenerateTaskMenu(ActionExecutedContext filterContext)
        {
            var configuration = _currentConfiguration;

            if (!IsAjaxRequest && configuration != null)
            {
                string url;
                string link;
                // Links the action already placed in ViewData are kept and these are appended
                // after them; a value stored there that is not a List<string> makes the cast
                // throw.
                List<string> quickLinks = (List<string>)(ViewData["quicklinks"] ?? new List<string>());
                if (HasPermission(configuration, "Configurations.Delete"))
                {
                    url = Url.RouteUrl("CI", new
                    {
                        action = "deleteconfiguration",
                        controller = "configurations",
                        slug = Slug,
                        configName = configuration.Name
                    });
                    link = Helpers.GenerateQuickLink("Delete Configuration", url, "deleteConfig");
                    quickLinks.Add(link);
                }

                // Create and clone rights are checked against the project, while delete and edit
                // are checked against the configuration itself.
                var project = CurrentProject();
                if (HasPermission(project, "Configurations.Create"))
                {
                    if (HasPermission(configuration, "Configurations.Administrator")) // Prevents privilege escalation
                    {
                        url = Url.RouteUrl("CI", new
                        {
                            action = "cloneconfiguration",
                            controller = "projectwizard",
                            slug = Slug,
                            configName = configuration.Name
                        });
                        link = Helpers.GenerateQuickLink("Clone Configuration", url, "cloneConfig");
                        quickLinks.Add(link);
                    }

                    // Unlike the clone link, this one is built from the default route rather than
                    // the named CI route.
                    url = Url.RouteUrl(new
                    {
                        action = "start",
                        controller = "configWizard",
                        slug = Slug
                    });
                    link = Helpers.GenerateQuickLink("Create Configuration", url);
                    quickLinks.Add(link);
                }

                if (HasPermission(configuration, "Configurations.Edit"))
                {
                    url = Url.RouteUrl(new
                    {
                        action = "start",
                        controller = "configWizard",
                        slug = Slug,
                        configName = configuration.Name
                    });
                    link = Helpers.GenerateQuickLink("Edit Configuration", url);
                    quickLinks.Add(link);
                }

                // Creating a project is checked as a global permission with no project argument;
                // cloning also needs a non-empty Slug and project administrator rights.
                if (HasPermission("Projects.Create"))
                {
                    if (!String.IsNullOrEmpty(Slug) && HasPermission(project, "Projects.Administrator"))
                    {
                        url = Url.RouteUrl("CI", new
                        {
                            action = "cloneproject",
                            controller = "projectwizard",
                            slug = Slug
                        });
                        link = Helpers.GenerateQuickLink("Clone Project", url, "cloneProject");
                        quickLinks.Add(link);
                    }

                    url = Url.RouteUrl("ProjectWizard_Create");
                    link = Helpers.GenerateQuickLink("Create Project", url);
                    quickLinks.Add(link);
                }

                if (!String.IsNullOrEmpty(Slug) && HasPermission(project, "Projects.Edit"))
                {
                    url = Url.Action("start", "projectwizard", new { slug = Slug });
                    link = Helpers.GenerateQuickLink("Edit Project", url);
                    quickLinks.Add(link);
                }

                // Written back so the view reads the combined list.
                ViewData["quicklinks"] = quickLinks;
            }
        }

        #region Build Actions
        [HttpPost]
        public ActionResult StopBuildAjax(int id)
        {
            // Starts as an empty DTO so the lambda has a target to assign; it is replaced by the
            // service's result of stopping the build.
            BuildDTO build = new BuildDTO();
            try
            {
                With<IBuildService>(x => build = x.Stop(id), TransferMode.Buffered);
            }
            catch (Exception ex)
            {
                // Errors become a JSON payload instead of propagating, so the caller always
                // receives JSON.
                return Json(HandleAjaxException(ex, false));
            }

            // These property names form the JSON the caller receives; execution is the state name
            // passed through DeCamelCase.
            var result = new
            {
                buildId = build.Id,
                buildNumber = build.BuildNumber,
                version = build.Version,
                // this is not the build config state but the build state!
                execution = build.State.ToString().DeCamelCase(),
                simple = build.SummaryState
            };
            return Json(result);
        }
        #endregion

        protected static IEnumerable<ActivityDTO> GetActivityStream(Guid? id)
        {
            return new ActivityDTO[] { };
        }

        protected IEnumerable<ActivityDTO> GetActivityStream()
        {
            return GetActivityStream(CurrentProjectId);
        }

        protected GlobalSummaryDTO GetConfigSummary(string slug, string name, SummaryFetchType fetchType, Paging paging = null)
        {
            var config = new GlobalSummaryDTO();

            // Paging may be null, in which case it is passed to the service as it stands.
            With<IBuildUIService>(x => config = x.GetConfigurationSummary(slug, name, fetchType, paging), TransferMode.Buffered);

            return config;
        }

        /// <summary>
        /// Collects every failed rule across all variables into one message and throws once at the
        /// end, so all problems are reported together rather than only the first.
        /// </summary>
        protected void ValidateVariables(IList<ConfigurationVariableDTO> configurationVariables, Dictionary<string, string> variablesValues)
        {
            Ensure.ArgumentIsNotNull(configurationVariables, "configurationVariables");
            Ensure.ArgumentIsNotNull(variablesValues, "variablesValues");

            StringBuilder builder = new StringBuilder();
            foreach (var variable in configurationVariables)
            {
                string value;
                // Only variables with at least one validation expression and a submitted value are
                // checked; variables missing from variablesValues are skipped, not reported.
                if (variable.ValidationExpressions.Count > 0 && variablesValues.TryGetValue(variable.Name, out value))
                {
                    foreach (var expressionContainer in variable.ValidationExpressions)
                    {
                        // Empty expressions are ignored. IsMatch fails when the pattern is not
                        // found in the value and IsNotMatch fails when it is; e.g. pattern ^\d+$
                        // with IsMatch and value 1.2 yields the line "Version is not formatted
                        // correctly." for a variable named Version.
                        if (!String.IsNullOrEmpty(expressionContainer.Expression))
                        {
                            bool isMatch = Regex.IsMatch(value, expressionContainer.Expression);
                            if ((expressionContainer.Operator == RegexOperator.IsMatch && !isMatch) || (expressionContainer.Operator == RegexOperator.IsNotMatch && isMatch))
                            {
                                // A custom message is appended after the variable name, so it
                                // should read as a predicate such as "must be numeric".
                                if (string.IsNullOrEmpty(expressionContainer.Message))
                                {
                                    builder.AppendLine($"{variable.Name} is not formatted correctly.");
                                }
                                else
                                {
                                    builder.AppendLine($"{variable.Name} {expressionContainer.Message}");
                                }
                            }
                        }
                    }
                }
            }
            // The builder holds one failure per line, and the whole text is thrown as a single
            // ValidationException through AsFault.
            if (builder.Length > 0)
            {
                throw new ValidationException(builder.ToString()).AsFault();
            }
        }
    }
}
