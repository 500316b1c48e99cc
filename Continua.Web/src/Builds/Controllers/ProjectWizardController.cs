/*
 * Drives the multi-page project wizard. Each GET action loads a project by its slug, checks a
 * permission, pulls data from backend services through With<T> calls, and fills a view model or
 * the ViewBag. The POST actions take JSON-bound DTOs from the wizard pages, pass them to the
 * matching service and answer with JSON. The slug in the route ties the pages together: pages
 * reached without one redirect to Start, where a project must exist before repositories, triggers,
 * cleanup, security or variables can be set. Page actions send failures to HandleException and
 * still render with defaults, while AJAX actions return HandleAjaxException's result as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json;
using Continua.API.PlugIns;
using Continua.Common;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources.ResourceKeys;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.Configuration;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Web.Builds.Models;
using Continua.Web.Builds.Utils;
using Continua.Web.Configuration;
using Continua.Web.Models;
using Continua.Web.Utils;
using Continua.Web.Utils.FlashMessages;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Common.Services.Faults;
using Continua.Web.Builds.Resources;
using Continua.Web.Utils.Security;
using Continua.Common.Enums;
using Continua.Web.PlugIn;
using Continua.Modules.Builds.Common;
using DataTransferObjects = Continua.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Controllers
{
    public class ProjectWizardController : WizardController
    {
        #region Public Actions
        /// <summary>
        /// Determines what to do first, based on if we already have a project or not.
        /// </summary>
        public ActionResult FirstInstall(string slug)
        {
            // Starts as an empty list so that a failed service call falls through to the
            // first-install view rather than to the redirect.
            List<ProjectDTO> projects = new List<ProjectDTO>();
            try
            {
                // Only the first default page is fetched, since a single project is enough to
                // decide that this is not a first install.
                With<IProjectService>(x => projects = x.GetProjectsPaged(Paging.Default).ToList());
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            // If any project exists, the user goes straight to the wizard's Start page with the
            // same slug; otherwise the first-install view is shown.
            if (projects != null && projects.Any())
            {
                return RedirectToAction("start", new { slug = slug });
            }
            else
            {
                return View();
            }
        }

        [HttpPost]
        [Authorize]
        public ActionResult ClearOverriddenConfigurations(string slug)
        {
            // Clears the versioning overrides of the project's configurations and returns the
            // names of the configurations the service reports back, so the page can list what
            // changed. Any failure, including a missing project, is returned as the AJAX error
            // object instead.
            var clearedConfigurationNames = new List<string>();
            try
            {
                var project = GetProjectDTO(slug);
                // A missing project becomes a validation exception so that it reaches the client
                // through the same catch block as service errors.
                if (project == null)
                    throw new Continua.Shared.Exceptions.ValidationException("Error: Cannot clear versioning overrides as project is missing.");

                List<EntityDTO> authorisedConfigurations = null;
                With<IConfigurationService>(x => authorisedConfigurations = x.ClearVersioningOverridesForProject(project.Id).ToList());

                // The service result may be null or empty, and both cases leave the returned list
                // empty rather than failing.
                if (authorisedConfigurations != null && authorisedConfigurations.Count > 0)
                    clearedConfigurationNames.AddRange(authorisedConfigurations.Select(x => x.Name));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, sendToFlashMessage: true, logException: true));
            }

            return Json(clearedConfigurationNames);
        }

        /// <summary>
        /// Provides the first view of the project wizard page
        /// </summary>
        /// <param name="slug">slug of the project to edit or blank if a new project is to be created</param>
        /// <returns>the project wizard view</returns>
        [Authorize]
        [Breadcrumb("Project Wizard")]
        public ActionResult Start(string slug)
        {
            // Serves both edit and create. An existing slug loads that project and requires edit
            // rights; an unknown or blank slug requires create rights and seeds a placeholder
            // project. The placeholder's Id stays Guid.Empty, which the POST action later uses to
            // choose adding over updating.
            List<EntityDTO> overridingConfigurations;
            ProjectDTO project = null;
            try
            {
                project = GetProjectDTO(slug);
                if (project != null)
                {
                    RequirePermission(project, "Projects.Edit");

                    //get project configurations that are overriding the project version so that we can warn the user
                    //that the versioning screen will not have an effect for them
                    overridingConfigurations = null;
                    With<IConfigurationService>(x => overridingConfigurations = x.GetOverridingConfigurationsForProject(project.Id).ToList());
                    // A null result leaves OverridingConfigurationNames as it came from the
                    // project DTO.
                    if (overridingConfigurations != null)
                        project.OverridingConfigurationNames.AddRange(overridingConfigurations.Select(x => x.Name));
                }
                else
                {
                    RequirePermission("Projects.Create");

                    // The default name and slug are only what the form first shows; the POST below
                    // decides creation purely by the empty Id.
                    project = new ProjectDTO("New Project", String.Empty) { Slug = "New_Project" };
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            // If an exception occurred, project may still be null, and the view is rendered with
            // whatever was set before the failure.
            return View(project);
        }

        [HttpPost]
        [Authorize]
        public ActionResult Start(string slug, ProjectDTO projectDTO)
        {
            // Saves the first page. An empty Id adds a new project, and any other Id updates the
            // project together with its configurations. The JSON reply carries the URLs of the
            // Repositories and Manage pages, built from the slug on the DTO the service returns
            // rather than on the posted one.
            ProjectDTO project = null;
            try
            {
                With<IProjectService>(x =>
                    {
                        project = projectDTO.Id == Guid.Empty ? x.AddProject(projectDTO) : x.UpdateProjectAndConfigurations(projectDTO);
                    });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, sendToFlashMessage: true, logException: true));
            }
            return Json(new { RedirectUrl = Url.Action("repositories", new RouteValueDictionary { { "slug", project.Slug } }), CreateTriggerUrl = Url.Action("manage", new RouteValueDictionary { { "slug", project.Slug } }) });
        }

        [Authorize]
        [Breadcrumb("Repositories", "Start")]
        public ActionResult Repositories(string slug)
        {
            #region ViewBag variables
            // Every ViewBag entry gets an empty default first, so the view can still render when
            // an exception below skips the service calls.
            ViewBag.Repositories = new List<RepositoryModel>();
            ViewBag.IssueTrackers = Enumerable.Empty<string>();
            ViewBag.PlugIns = new PlugInDescription[0];
            var projectDTO = new ProjectDTO();
            ViewBag.ProjectDTO = projectDTO;
            var fetchOptions = new RepositoryFetchOptions();
            var repos = Enumerable.Empty<RepositoryDTO>();

            #endregion ViewBag variables
            // Repositories belong to a project, so without a slug the user is sent back to Start.
            if (String.IsNullOrEmpty(slug))
            {
                return RedirectToAction("start");
            }
            try
            {
                projectDTO = GetProjectDTO(slug);
                RequirePermission(projectDTO, "Projects.Edit");
                ViewBag.ProjectDTO = projectDTO;

                With<ICoreService>(x =>
                     {
                         // For example, a stored value of "30" gives 30, a missing property takes
                         // the "60" fallback string, and a stored "abc" fails to parse and also
                         // ends at 60.
                         int interval;
                         // fall back to a hard default if the server property is missing or invalid
                         if (!Int32.TryParse(x.GetServerPropertyByName("Server.Repository.PollingFrequencyInSeconds", "Default")?.Value ?? "60", out interval))
                             interval = 60;
                         ViewBag.PollingFrequencyInSeconds = interval;
                     });

                With<IRepositoryService>(x =>
                {

                    //get the project repos
                    fetchOptions.ProjectId = projectDTO.Id;
                    fetchOptions.Type = RepositoryFetchOptions.FetchType.AllForProject;
                    repos = x.GetRepositories(fetchOptions, true).ToList();
                    // Plug-in descriptions are loaded in the same service call as the project's
                    // repositories.
                    ViewBag.PlugIns = x.GetPlugIns();
                });

                // The server-administration right implies the repository-check right, so a holder
                // of ManageCIServer can check global repositories even without
                // Builds.CheckRepositories.
                bool hasGlobalEditPerms = HasPermission("Administration.ManageCIServer");
                bool hasGlobalCheckRepositoryPerms = hasGlobalEditPerms || HasPermission("Builds.CheckRepositories");

                // For example, a user holding only Builds.CheckRepositories sees a global
                // repository (Project null) with edit false and check true. A repository belonging
                // to the project is always shown as editable and checkable.
                ViewBag.Repositories = repos.Select(r =>
                {
                    // if the repo is not assigned to a project then check to see what level of user perms are applied
                    // if the repos is in the project - don't check here, because user have Project perms but not necessarily Global Perms
                    bool edit = r.Project == null ? hasGlobalEditPerms : true;
                    bool check = r.Project == null ? hasGlobalCheckRepositoryPerms : true;

                    return GenerateRepositoryModel(r, edit, check);
                }).ToList();

                // Only the connector names reach the view.
                With<IIssueService>(x => ViewBag.IssueTrackers = x.GetIssueConnectors().Select(n => n.Name).ToList());
                ViewBag.RepositoryPollUrl = GetRepositoryPollUrl();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            return View(projectDTO);
        }

        [Authorize]
        [Breadcrumb("Triggers", "Start")]
        public ActionResult Triggers(string slug)
        {
            #region ViewBag variables
            // As on the Repositories page, the defaults are set before the slug check so the view
            // never sees an unset ViewBag entry.
            ViewBag.Triggers = PageableEnumeration<TriggerDTO>.Empty;
            var projectDTO = new ProjectDTO();
            ViewBag.ProjectDTO = projectDTO;
            #endregion ViewBag variables
            if (String.IsNullOrEmpty(slug))
            {
                //with no project view we do not know the context that the user wants to create
                //a trigger with so we need to redirect to the start page
                return RedirectToAction("start");
            }
            try
            {
                projectDTO = GetProjectDTO(slug);
                RequirePermission(projectDTO, "Projects.Edit");
                ViewBag.ProjectDTO = projectDTO;

                // The page is seeded with the first default page of triggers; further pages,
                // sorting and filtering come through TriggersPaged.
                With<IConfigurationService>(x => ViewBag.Triggers = x.GetTriggersPaged(projectDTO.Id, Paging.Default));
                ViewBag.TimeZoneOffsetInfo = this.TimeZoneOffsetInfo;
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            return View(projectDTO);
        }

        /// <summary>
        /// Returns a paged set of triggers
        /// </summary>
        /// <param name="page">the page that we wish to view</param>
        /// <param name="pageSize">the number of items to display per page</param>
        /// <param name="sort">the Sort Query</param>
        /// <param name="filter">the Filter Query</param>
        /// <param name="userData">some additional UI state parameters</param>
        /// <returns>a jqGrid suitable data set</returns>
        [HttpPost]
        [Authorize]
        public ActionResult TriggersPaged(string slug, int? page, int? pageSize, string sort, string filter, TriggerUserDataModel userData)
        {
            try
            {
                var projectDTO = GetProjectDTO(slug);
                RequirePermission(projectDTO, "Projects.Edit");
                // A missing page or page size defaults to page 1 of 20 rows, and sort and filter
                // are passed through unchanged.
                var paging = new Paging(page ?? 1, pageSize ?? 20, sort, filter);
                // The UI's EnabledFilter maps to a three-state flag: "enabled" gives true,
                // "disabled" gives false, and anything else, including a null userData, gives
                // null.
                bool? enabledOnly = userData?.EnabledFilter == "enabled"
                    ? true
                    : userData?.EnabledFilter == "disabled"
                        ? false
                        : (bool?)null;
                var triggers = PageableEnumeration<TriggerDTO>.Empty;
                With<IConfigurationService>(x =>
                                                    {
                                                        triggers = x.GetTriggersPaged(projectDTO.Id, paging, enabledOnly);
                                                    });

                // Each row is a flat string array whose positions must match the grid's columns:
                // id, plug-in, name, description, enabled, humanized and absolute last-executed
                // time, humanized and absolute last-modified time, configuration name and
                // configuration id.
                return Json(new
                    {
                        rows = triggers.Select(t =>
                        {
                            // Times are shifted into the client's time zone before formatting, and
                            // a time without a value is shown as "Never" in the row.
                            var lastExecuted = t.LastExecuted.ToClientTime(this.TimeZoneOffsetInfo);
                            var lastModified = t.LastModified.ToClientTime(this.TimeZoneOffsetInfo);

                            // A trigger without a plug-in shows "Unknown". One without a
                            // configuration gets an empty name and whatever StringOrDefault yields
                            // for a null id.
                            string plugInName = t.PlugIn != null ? t.PlugIn.Name : "Unknown";
                            string prjConfigName = t.Configuration != null ? t.Configuration.Name : "";
                            Guid? configurationId = t.Configuration != null ? (Guid?)t.Configuration.Id : null;

                            return new[]
                                    {
                                        t.Id.ToString(),
                                        plugInName,
                                        t.Name,
                                        DatePickerUtils.FormatStringWithDate(this.TimeZoneOffsetInfo, t.Description),
                                        t.Enabled.ToString(),
                                        t.LastExecuted.ToHumanizedSummary(TimeZoneOffsetInfo, true),
                                        lastExecuted.HasValue ? String.Format("{0} {1}", lastExecuted.Value.ToShortDateString(), lastExecuted.Value.ToShortTimeString()) : "Never",
                                        t.LastModified.ToHumanizedSummary(TimeZoneOffsetInfo, true),
                                        lastModified.HasValue ? String.Format("{0} {1}", lastModified.Value.ToShortDateString(), lastModified.Value.ToShortTimeString()) : "Never",
                                        prjConfigName,
                                        configurationId.StringOrDefault()
                                    };
                        }).ToArray(),
                        totalRows = triggers.TotalCount
                    });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true, sendToFlashMessage: true, logException: true));
            }
        }

        [HttpPost]
        [Authorize]
        public ActionResult SetTriggerEnabled(string slug, Guid id, Boolean enabled)
        {
            try
            {
                // Edit rights are checked on the project named by the slug, while the trigger id
                // itself goes straight to the service.
                var projectDTO = GetProjectDTO(slug);
                RequirePermission(projectDTO, "Projects.Edit");
                With<IConfigurationService>(x =>
                                                    {
                                                        x.SetTriggerEnabled(id, enabled);
                                                    });

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, true, sendToFlashMessage: true, logException: true));
            }
        }

        /// <summary>
        /// Serves up a partial view for the specific plugIn which may include configurable properties
        /// </summary>
        /// <param name="name">plugIn name</param>
        /// <param name="id">the id of the repository whose plugIn settings are to be edited</param>
        [HttpPost]
        public ActionResult GetRepositoryPlugIn(string name, Guid? id, bool ignoreProtection = false)
        {
            // When no id is given, model.PlugIn is left unset and the renderer receives only the
            // plug-in description.
            var model = new PlugInModel(TimeZoneOffsetInfo);
            With<IRepositoryService>(x =>
                {
                    //pass the PlugInDescription object to the view
                    model.PlugInDescription = x.GetPlugInByName(name);
                    if (id != null)
                    {
                        var rdto = x.GetRepositoryById(id.Value, false);
                        // Disabled times are converted into the client's zone for display;
                        // NewRepository and SaveRepository convert posted times back to UTC before
                        // saving.
                        rdto.DisabledTimesToClientTime(TimeZoneOffsetInfo);

                        model.PlugIn = rdto.PlugIn;
                    }
                });

            var permissions = GetPermissions();

            // Renders the plug-in's properties as a tabbed table using the current user's
            // permissions, with ignoreProtection taken from the request unchanged.
            var renderer = new PlugInPropertyRenderer(TimeZoneOffsetInfo, model.PlugInDescription, model.PlugIn, permissions, false)
            {
                Style = RenderStyle.Table,
                RenderTabsView = true,
                IgnoreProtection = ignoreProtection,
            };
            return View(renderer);
        }

        [HttpPost]
        public ActionResult NewRepository(string slug, RepositoryDTO repositoryDTO)
        {
            try
            {
                // Posted disabled times are in the client's zone and are turned into UTC before
                // the service stores them, the reverse of the step in GetRepositoryPlugIn.
                repositoryDTO.DisabledTimesToUTCTime(TimeZoneOffsetInfo);
                With<IRepositoryService>(x =>
                {
                    // The returned DTO replaces the posted one, so the model reflects what the
                    // service saved, including any Id it assigned.
                    repositoryDTO = x.AddRepository(repositoryDTO);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, sendToFlashMessage: true, logException: true));
            }

            // A newly created repository is always reported with both edit and check set to true.
            return Json(GenerateRepositoryModel(repositoryDTO, true, true));
        }

        [HttpPost]
        public ActionResult SaveRepository(string slug, RepositoryDTO repository)
        {
            try
            {
                // The same UTC conversion as in NewRepository must happen before the update, or
                // the stored disabled times would carry the client offset.
                repository.DisabledTimesToUTCTime(TimeZoneOffsetInfo);
                With<IRepositoryService>(x =>
                {
                    repository = x.UpdateRepository(repository);
                });
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, sendToFlashMessage: true, logException: true));
            }
            // The reply is built from the DTO returned by UpdateRepository, not from the posted
            // values.
            return Json(GenerateRepositoryModel(repository, true, true));
        }

        /// <summary>
        /// Gets the security view for the specified project
        /// </summary>
        /// <param name="slug">the project whose security view is to be displayed</param>
        [Authorize]
        [Breadcrumb("Security", "Start")]
        public ActionResult Security(string slug)
        {
            // Every list starts empty, so the ViewBag assignments and the JSON serialisation below
            // still work if loading fails.
            ProjectDTO project = null;
            IEnumerable<AccessControlListEntryDTO> entries = new AccessControlListEntryDTO[0];
            IEnumerable<EntityDTO> roles = new EntityDTO[0];
            IEnumerable<EntityDTO> entities = new EntityDTO[0];
            var permissionSets = new List<PermissionDTO>();
            if (String.IsNullOrEmpty(slug))
            {
                return RedirectToAction("start");
            }
            try
            {
                project = GetProjectDTO(slug);
                //the project secrity page is accessable to project admins and admins only
                RequirePermission(project, "Projects.Administrator");
                this.With<IMembershipService>(x =>
                {
                    entries = x.GetAclEntriesForSecurable(project.Id);
                    entities = x.GetSecurityEntities(true, true, true);
                    roles = x.GetRolesAsEntities();
                    permissionSets = x.GetPermissionsForProjects().ToList();
                });
                // Configuration permission sets are appended to the project ones, so the page
                // receives one combined list.
                this.With<IConfigurationService>(x => permissionSets.AddRange(x.GetPermissionsForConfigurations(true)));
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            ViewBag.Entities = entities;
            ViewBag.Roles = roles;
            ViewBag.PermissionSets = permissionSets;
            ViewBag.ACLS = entries;
            // Null-conditional because project stays null when loading failed before it was
            // assigned.
            ViewBag.SecurableEntityId = project?.Id;

            // The combined permission sets are also serialised with Json.NET into a string,
            // alongside the ViewBag lists.
            var serializer = new JsonSerializer();
            var sb = new StringBuilder();
            using (var writer = new StringWriter(sb))
            {
                serializer.Serialize(writer, permissionSets);
                ViewBag.PermissionSetsJson = sb.ToString();
            }

            return View(project);
        }

        [HttpPost]
        public ActionResult UpdateRepositoryScope(string slug, Guid id, ScopeChangeType scopeChangeType, Guid? projectId, Guid? configurationId)
        {
            try
            {
                // Moves a repository between scopes. Global clears both the project and the
                // configuration, Project keeps only projectId, and Configuration keeps both ids.
                RepositoryDTO repositoryDto = null;
                Guid? newProjectId = null, newConfigId = null;
                if (scopeChangeType != ScopeChangeType.Global)
                {
                    newProjectId = projectId;
                    // For example, with projectId P and configurationId C posted, Project sends
                    // (P, null), Configuration sends (P, C), and Global sends (null, null)
                    // whatever ids were posted.
                    newConfigId = scopeChangeType == ScopeChangeType.Configuration ? configurationId : null;
                }

                With<IRepositoryService>(x => repositoryDto = x.UpdateRepositoryScope(id, newProjectId, newConfigId));

                // if the repo is not assigned to a project then check to see what level of user perms are applied
                // if the repos is in the project - don't check here, because user have Project perms but not necessarily Global Perms
                bool edit = scopeChangeType == ScopeChangeType.Global ? HasPermission("Administration.ManageCIServer") : true;
                // For a global repository, edit rights imply check rights; for project or
                // configuration scope, both flags are always true.
                bool check = edit || (scopeChangeType == ScopeChangeType.Global ? HasPermission("Builds.CheckRepositories") : true);

                return Json(GenerateRepositoryModel(repositoryDto, edit, check));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, false, true));
            }
        }

        [Authorize]
        [Breadcrumb("Cleanup", "Start")]
        public ActionResult Cleanup(string slug)
        {
            var model = new ProjectCleanupModel();
            try
            {
                var projectDTO = GetProjectDTO(slug);
                RequirePermission(projectDTO, "Projects.Edit");
                model.Project = projectDTO;

                // Loads the policy the service reports as effective for the project; this is the
                // policy the page shows.
                With<IBuildExpirationPolicyService>(x => model.CleanupPolicy = x.GetEffectivePolicyForProject(projectDTO.Id));
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            return View(model);
        }

        [HttpPost]
        public ActionResult Cleanup(BuildCleanupPolicyDTO policy, bool saveChanges, bool? runNow)
        {
            try
            {
                // A missing policy is answered with an AjaxError before any service call.
                if (policy == null)
                {
                    return Json(new AjaxError("Policy is missing from the request!"));
                }

                // Three outcomes. Saving with Override true creates the policy when its Id is
                // empty and updates it otherwise. Saving with Override false or null removes the
                // project's policy. Not saving only runs a policy now. A missing runNow counts as
                // false.
                if (saveChanges)
                {
                    if (policy.Override.HasValue && policy.Override.Value)
                    {
                        With<IBuildExpirationPolicyService>(x =>
                                                                {
                                                                    if (policy.Id == Guid.Empty)
                                                                    {
                                                                        x.CreatePolicy(policy, runNow.GetValueOrDefault());
                                                                    }
                                                                    else
                                                                    {
                                                                        x.UpdatePolicy(policy, runNow.GetValueOrDefault());
                                                                    }
                                                                });
                    }
                    else
                    {
                        // Removal targets the current project through CurrentProjectId.
                        With<IBuildExpirationPolicyService>(x => x.RemovePolicyForProject(CurrentProjectId, runNow.GetValueOrDefault()));
                    }
                }
                else
                {
                    // With saveChanges false nothing is stored; RunPolicy is called with null and
                    // the posted ProjectId.
                    With<IBuildExpirationPolicyService>(x => x.RunPolicy(null, policy.ProjectId));
                }

                // The project name is HTML-encoded before it goes into the JSON, so it can be
                // placed in the page as markup without being interpreted.
                var model = new
                {
                    NextUrl = true,
                    InternetEncodedTitle = HttpUtility.HtmlEncode(CurrentProject().Name),
                    DetailsUrl = Url.Action("manage")
                };
                return Json(model);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, sendToFlashMessage: true, logException: true));
            }
        }

        /// <summary>
        /// displays the configurations that have been defined for the active project
        /// </summary>
        [Authorize]
        [Breadcrumb("Manage", "Start")]
        public ActionResult Manage(string slug)
        {
            if (String.IsNullOrEmpty(slug))
            {
                return RedirectToAction("start");
            }
            // Starts empty so the view still gets a list when the service call fails.
            IList<ConfigurationDTO> configs = new List<ConfigurationDTO>();
            var project = CurrentProject();
            RequirePermission(project, "Projects.Edit");
            try
            {
                With<IConfigurationService>(x =>
                {
                    configs = x.GetConfigurationsForProject(CurrentProjectId, true).ToList();
                });
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            // The project goes into the ViewBag, while the configurations are the view model.
            ViewBag.Project = project;
            return View(configs);
        }

        [Authorize]
        [Breadcrumb("Variables", "Start")]
        public ActionResult Variables(string slug)
        {
            // Builds three groups for the page: the project's own variables, plus the application
            // and environment variables fetched for the project's variable namespace. Each group
            // is ordered by name with NaturalComparer.
            ProjectDTO projectDTO = new ProjectDTO();
            IEnumerable<VariableDTO> applicationVariables = new VariableDTO[0];
            IEnumerable<VariableDTO> environmentVariables = new VariableDTO[0];

            try
            {
                With<IProjectService>(x => projectDTO = x.GetProjectBySlug(slug, true, null));

                With<IVariablesService>(x =>
                {
                    // The lookup key is the project's VariableNamespaceId labelled "Project", not
                    // the project's own Id.
                    NamedEntityDTO project = new NamedEntityDTO(projectDTO.VariableNamespaceId, "Project");
                    applicationVariables = x.GetApplicationVariables(project);
                    environmentVariables = x.GetEnvironmentVariables(project);
                });

                RequirePermission(projectDTO, "Projects.Edit");
            }
            catch (Exception ex)
            {
                HandleException(ex);
                // On failure an empty model list is rendered, so the page shows no groups rather
                // than partial ones.
                return View(new List<VariablesModel>());
            }

            var sorter = new NaturalComparer();
            var projectVariables = projectDTO.Variables.OrderBy(x => x.Name, sorter);
            var applicationVariablesSorted = applicationVariables.OrderBy(x => x.Name, sorter);
            var environmentVariablesSorted = environmentVariables.OrderBy(x => x.Name, sorter);

            var variablesModel = new List<VariablesModel>();
            // Only the Project group passes a project name, and that is what makes
            // ConvertVariableDTOsToModels attach edit and delete URLs to its entries.
            variablesModel.Add(new VariablesModel("Project", false, ConvertVariableDTOsToModels(projectVariables, projectDTO.Name)));
            variablesModel.Add(new VariablesModel("Application", true, ConvertVariableDTOsToModels(applicationVariablesSorted)));
            variablesModel.Add(new VariablesModel("Environment", true, ConvertVariableDTOsToModels(environmentVariablesSorted)));

            #region ViewBag variables
            ViewBag.Project = projectDTO;
            ViewBag.Variables = variablesModel;
            #endregion ViewBag variables

            return View(variablesModel);
        }

        private IEnumerable<VariableModel> ConvertVariableDTOsToModels(IEnumerable<VariableDTO> variables, String projectName = null)
        {
            // Wraps each variable in a VariableModel using the client's time zone, and returns an
            // empty list for a null sequence.
            var list = new List<VariableModel>();

            if (variables == null)
                return list;

            foreach (var item in variables)
            {
                var model = new VariableModel(this.TimeZoneOffsetInfo, item);
                // Any non-null project name, even an empty one, adds URLs to the projects
                // controller's variable and deletevariable actions under the administration route;
                // null adds none.
                if (projectName != null)
                {
                    model.GetUrl = Url.RouteUrl("Administration_slug_default", new { controller = "projects", action = "variable", id = item.Id });
                    model.DeleteUrl = Url.RouteUrl("Administration_slug_default", new { controller = "projects", action = "deletevariable", id = item.Id });
                }

                list.Add(model);
            }


            return list;
        }

        /// <summary>
        /// Returns the query suggestions for the current project
        /// </summary>
        [HttpPost]
        public ActionResult GetQuerySuggestions(string slug, QuerySuggestionFor suggestionsFor, string current)
        {
            // Any failure yields an empty array, so the client always receives a JSON array.
            IEnumerable<Suggestion> suggestions = new Suggestion[0];
            try
            {
                With<IConfigurationService>(x => suggestions = x.GetQuerySuggestions(CurrentProjectId, null, suggestionsFor, current));
            }
            catch (Exception)
            {
                suggestions = new Suggestion[0];
            }

            return Json(suggestions.ToArray());
        }

        #endregion
        #region Helpers
        /// <summary>
        /// Converts a TriggerDTO into an anonymous type, so that it can be serialized to JS
        /// </summary>
        private dynamic Select(TriggerDTO t)
        {
            var lastExecuted = t.LastExecuted.ToClientTime(this.TimeZoneOffsetInfo);
            var lastModified = t.LastModified.ToClientTime(this.TimeZoneOffsetInfo);

            string plugInName = t.PlugIn != null ? t.PlugIn.Name : "Unknown";
            string prjConfigName = t.Configuration != null ? t.Configuration.Name : "";
            Guid? configurationId = t.Configuration != null ? (Guid?)t.Configuration.Id : null;

            return new
            {
                Id = t.Id,
                PlugIn = plugInName,
                Name = t.Name,
                Description = DatePickerUtils.FormatStringWithDate(this.TimeZoneOffsetInfo, t.Description),
                Enabled = t.Enabled,
                HumanizedLastExecuted = t.LastExecuted.ToHumanizedSummary(TimeZoneOffsetInfo, true),
                LastExecuted = lastExecuted.HasValue ? String.Format("{0} {1}", lastExecuted.Value.ToShortDateString(), lastExecuted.Value.ToShortTimeString()) : "Never",
                HumanizedLastModified = t.LastModified.ToHumanizedSummary(TimeZoneOffsetInfo, true),
                LastModified = lastModified.HasValue ? String.Format("{0} {1}", lastModified.Value.ToShortDateString(), lastModified.Value.ToShortTimeString()) : "Never",
                PlugInConfig = prjConfigName,
                ConfigId = configurationId
            };

        }
        #endregion

        [HttpPost]
        [Authorize]
        public ActionResult CloneConfiguration(string id, string newConfigurationName, Guid? projectId = null, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions = null, bool clonePermissions = false)
        {
            // Called twice from the clone dialog. With no new name, it returns JSON describing the
            // choices. With a name, it clones the configuration named by id under the current slug
            // into the target project and clears the principle cache.
            ConfigurationDTO newConfig = null;
            try
            {
                var project = CurrentProject();

                if (string.IsNullOrEmpty(newConfigurationName))
                {
                    IEnumerable<RepositoryDTO> repos = null;
                    this.With<IRepositoryService>(x => repos = x.GetAssociatedRepositoriesByConfigurationName(Slug, id));
                    var model = new CloneConfigurationModel();

                    var comp = new Continua.Shared.Utils.NaturalComparer();
                    var orderedRepos = repos.OrderBy(x => x.Name, comp);
                    // A repository with a configuration counts as configuration-scoped, and one
                    // with no configuration but a project counts as project-scoped; global
                    // repositories appear in neither list.
                    model.Repositories = orderedRepos.Where(r => r.Configuration != null).Select(r => new EntityDTO(r.Id, r.Name, (int)SecurableType.RepositoryConnector)).ToList();
                    model.ProjectRepositories = orderedRepos.Where(r => r.Configuration == null && r.Project != null).Select(r => new EntityDTO(r.Id, r.Name, (int)SecurableType.RepositoryConnector)).ToList();

                    var projects = new List<SecurableEntityDTO>();
                    // A failure to list projects is reported but does not stop the dialog data,
                    // leaving OtherProjects empty.
                    try
                    {
                        With<IProjectService>(s => projects = s.GetAllNotArchivedProjectsAsSecurableEntities().ToList());
                    }
                    catch (Exception ex)
                    {
                        HandleException(ex);
                    }
                    model.CurrentProject = project;

                    // The current project is excluded because it is already offered as
                    // CurrentProject, and other projects appear only where the user may create
                    // configurations.
                    model.OtherProjects = projects.Where(p => p.Id != project.Id && HasPermission(p, "Configurations.Create")).OrderBy(x => x.Name, comp).ToList();
                    model.HasGlobalEditPerms = HasPermission("Administration.ManageCIServer");
                    model.HasProjectEditPerms = HasPermission(project, "Projects.Edit");

                    return Json(model);
                }
                // With no target project given, the clone lands in the current project.
                if (!projectId.HasValue)
                {
                    projectId = project.Id;
                }

                With<IConfigurationService>(x => newConfig = x.CloneConfiguration(Slug, id, newConfigurationName, projectId.Value, repositoryCloneActions, clonePermissions));

                // Empty the Principle cache to make sure we have the most up-to-date permissions
                PrincipleCache.Default.Clear();
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, false, false));
            }
            // The reply points the browser at the configuration wizard for the new configuration,
            // addressed by its project slug and its name.
            return Json(new
            {
                RedirectUrl = Url.Action("start", "configwizard", new RouteValueDictionary
				{
					{ "Slug", newConfig.Project.Slug },
					{ "id", newConfig.Name }
				})
            });
        }

        [HttpPost]
        [Authorize]
        public ActionResult CloneProject(Guid? id, string newProjectName = null, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions = null, bool clonePermissions = false)
        {
            // Follows the same two-phase pattern as CloneConfiguration. A null id means the
            // current project, and a missing current project becomes a validation fault. Without a
            // new name, only the project's associated repositories, ordered by name, and the
            // global edit flag are returned.
            ProjectDTO newProject = null;
            try
            {
                if (id == null)
                {
                    var project = CurrentProject();
                    if (project == null)
                        throw new FaultException<ValidationFault>(new ValidationFault(), new FaultReason("There is no current project to clone"));
                    id = project.Id;
                }

                if (string.IsNullOrEmpty(newProjectName))
                {
                    IEnumerable<RepositoryDTO> repos = null;
                    var fetchOptions = new RepositoryFetchOptions();
                    fetchOptions.Type = RepositoryFetchOptions.FetchType.AssociatedWithProject;
                    fetchOptions.ProjectId = id.Value;
                    // Uses AssociatedWithProject rather than the AllForProject fetch used by the
                    // Repositories page.
                    this.With<IRepositoryService>(x => repos = x.GetRepositories(fetchOptions, false));

                    var comp = new Continua.Shared.Utils.NaturalComparer();
                    var orderedRepos = repos.Select(r => new EntityDTO(r.Id, r.Name, (int)SecurableType.RepositoryConnector)).OrderBy(x => x.Name, comp).ToList();

                    bool hasGlobalEditPerms = HasPermission("Administration.ManageCIServer");

                    return Json(new
                    {
                        HasGlobalEditPerm = hasGlobalEditPerms,
                        ProjectRepositories = orderedRepos
                    });
                }
                else
                {
                    // The permission cache is cleared right after cloning, so permissions copied
                    // with clonePermissions are read fresh.
                    With<IProjectService>(x => newProject = x.CloneProject(id.Value, newProjectName, repositoryCloneActions, clonePermissions));
                    // Empty the Principle cache to make sure we have the most up-to-date permissions
                    PrincipleCache.Default.Clear();
                }
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex, false, false, false));
            }
            // The reply redirects to this wizard's Start page for the new project, with its name
            // also passed as the id route value.
            return Json(new
            {
                RedirectUrl = Url.Action("start", "projectwizard", new RouteValueDictionary
				{
					{ "Slug", newProject.Slug },
					{ "id", newProject.Name }
				})
            });
        }

    }
}
