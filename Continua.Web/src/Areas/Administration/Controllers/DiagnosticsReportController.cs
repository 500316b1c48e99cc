/*
 * Gathers diagnostics from every service through the core service and returns them to the browser
 * as a downloadable zip holding one indented JSON text file. Each service's result arrives as a
 * JSON string and is parsed first, so the report nests it as structured JSON instead of an escaped
 * string. The zip is built fully in memory. A failure while gathering or while zipping goes to
 * HandleException and renders the "index" view.
 */
using System.Web.Mvc;
using Continua.Common.Services.Contracts;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.Exceptions;
using Continua.Web.Models._Shared;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Configuration;

namespace Continua.Web.Areas.Administration.Controllers
{
    public class DiagnosticsReportController : ContinuaController
    {
        private const string DiagnosticFileName = "ContinuaCI-diagnostics-report";

        [AuthorizeAttribute]
        [HttpGet]
        public ActionResult Index()
        {
            List<DiagnosticDTO> diagnosticsOutput = null;
            var jsonFormattedResults = new List<object>();

            //gets the diagnostics from all the services.
            try
            {
                With<ICoreService>(x =>
                {
                    diagnosticsOutput = x.GetDiagnosticsForAllServices();
                });

                // A null list from the service throws here and is caught below like any other
                // gathering failure.
                foreach (var result in diagnosticsOutput)
                {
                    // Result must be valid JSON; a parse failure ends the whole report through the
                    // catch below.
                    jsonFormattedResults.Add(new {result.Name, result = JsonConvert.DeserializeObject(result.Result)});
                }
            }
            catch (Exception e)
            {
                HandleException(e);
                return View("index");
            }

            //create the zip and output the results.
            try
            {
                // One timestamp is shared by the text entry and the zip name, so both carry the
                // same suffix.
                var timestamp = string.Format("{0:yyyy-MM-dd_HH-mm-ss}", DateTime.Now);
                var filename = string.Format("{0}-{1}.txt", DiagnosticFileName, timestamp);
                var returnZipName = string.Format("{0}-{1}.zip", DiagnosticFileName, timestamp);

                using (var outputMemStream = new MemoryStream())
                {
                    using (var zipStream = new ZipOutputStream(outputMemStream))
                    {
                        // SharpZipLib levels run from 0 to 9; 3 gives light compression.
                        zipStream.SetLevel(3);

                        var newEntry = new ZipEntry(filename) {DateTime = DateTime.Now};
                        zipStream.PutNextEntry(newEntry);
                        using (var txtStream = new MemoryStream(new System.Text.UTF8Encoding().GetBytes(JsonConvert.SerializeObject(jsonFormattedResults, Formatting.Indented))))
                        {
                            StreamUtils.Copy(txtStream, zipStream, new byte[4096]);
                        }
                        zipStream.CloseEntry();

                        // Keeps the memory stream open after Close, which must run first to write
                        // the zip's trailing directory before ToArray reads the bytes.
                        zipStream.IsStreamOwner = false;
                        zipStream.Close();
                        outputMemStream.Position = 0;

                        return File(outputMemStream.ToArray(), "application/zip", returnZipName);
                    }
                }
            }
            catch (Exception e)
            {
                HandleException(e);
                return View("index");
            }
        }
    }
}
