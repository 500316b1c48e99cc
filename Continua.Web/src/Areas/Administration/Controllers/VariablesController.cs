/*
 * Serves the administration page for application and environment variables. Index renders both
 * lists as a view, while Variable, New, Update and Delete answer AJAX calls with JSON. Each action
 * reaches ICoreService through With, and its lambda writes results into locals captured from the
 * enclosing method so they can be used after With returns. Every DTO sent back is wrapped by
 * ConvertVariableDTOToModel into a VariableModel that carries Get and Delete URLs built from its
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Web.Models;

namespace Continua.Web.Areas.Administration.Controllers
{
    public class VariablesController : ContinuaController
    {
        //
        // GET: /Administration/Variables/

        [HttpGet]
        [Breadcrumb("Variables")]
        public ActionResult Index()
        {
            RequirePermissions("Administration.Administrator");

            
            // Both lists start as empty arrays, so if the service call throws and HandleException
            // returns, the view still gets two empty lists rather than nulls.
            IEnumerable<VariableDTO> applicationVariables = new VariableDTO[0];
            IEnumerable<VariableDTO> environmentVariables = new VariableDTO[0];
            try
            {
                With<ICoreService>(x =>
                {
                    applicationVariables = x.GetApplicationVariables();
                    environmentVariables = x.GetEnvironmentVariables();
                });
            }
            catch (Exception e)
            {
                HandleException(e);
            }

            List<VariablesModel> variableLists = new List<VariablesModel>();
            // The two lists differ only in title, source and the boolean flag: false for
            // Application, true for Environment.
            variableLists.Add(new VariablesModel("Application", false, ConvertVariableDTOsToModels(applicationVariables)));
            variableLists.Add(new VariablesModel("Environment", true, ConvertVariableDTOsToModels(environmentVariables)));

            return View(variableLists);
        }

        public ActionResult Variable(Guid id)
        {
            try
            {
                VariableModel variableModel = new VariableModel();
                With<ICoreService>(x =>
                {
                    // The id is looked up only through GetApplicationVariable, not among
                    // environment variables.
                    variableModel = ConvertVariableDTOToModel(x.GetApplicationVariable(id));
                });

                return Json(variableModel);
            }
            catch (Exception ex)
            {
                // Failures are caught and turned into a JSON body by HandleAjaxException, so the
                // AJAX caller gets JSON whether the call succeeds or fails.
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult New(VariableDTO variable)
        {
            try
            {
                With<ICoreService>(x =>
                {
                    // The DTO returned by the service replaces the posted one, so the response
                    // reflects what the service returned, including the Id used for the URLs.
                    variable = x.AddVariable(variable);
                });

                return Json(ConvertVariableDTOToModel(variable));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            try
            {
                With<ICoreService>(x =>
                {
                    x.DeleteVariable(id);
                });

                // Success is reported as a bare JSON true, with no model returned.
                return Json(true);
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        [HttpPost]
        public ActionResult Update(VariableDTO variable)
        {
            try
            {
                With<ICoreService>(x =>
                {
                    variable = x.UpdateVariable(variable);
                });

                return Json(ConvertVariableDTOToModel(variable));
            }
            catch (Exception ex)
            {
                return Json(HandleAjaxException(ex));
            }
        }

        private IEnumerable<VariableModel> ConvertVariableDTOsToModels(IEnumerable<VariableDTO> variables)
        {
            List<VariableModel> models = new List<VariableModel>();
            // A null sequence yields an empty list rather than null.
            if (variables != null)
            {
                foreach (var variableDTO in variables)
                {
                    models.Add(ConvertVariableDTOToModel(variableDTO));
                }
            }

            return models;
        }

        private VariableModel ConvertVariableDTOToModel(VariableDTO variableDTO)
        {
            // The URLs come from the current request's UrlHelper, so this conversion needs an
            // active request; for an Id of 5 the Get URL is the Variable action route with id 5.
            return new VariableModel(variableDTO)
            {
                GetUrl = Url.Action("Variable", new { id = variableDTO.Id }),
                DeleteUrl = Url.Action("Delete", new { id = variableDTO.Id }),
            };
        }
    }
}
