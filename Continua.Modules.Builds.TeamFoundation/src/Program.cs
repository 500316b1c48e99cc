/*
 * Runs the source-control operation described by the command-line arguments and turns any failure
 * into warning messages and exit code 2. Missing client assemblies, client errors and unexpected
 * exceptions each get their own message. A successful run keeps the exit code set by the
 * operation.
 */
using System;
using System.IO;
using System.Text;
using Continua.TFS.Common;

namespace Continua.Modules.Builds.TeamFoundation
{
  class Program
  {
    /// <summary>
    /// Exit code set by all three failure paths below.
    /// </summary>
    const int cErrorExitCode = 2;

    static void Main(string[] args)
    {
      try
      {
        try
        {
          // Set before any work so console output is written as UTF-8.
          Console.OutputEncoding = Encoding.UTF8;

          StubHelper helper = new StubHelper();
          helper.PerformOperation(args);
        }
        catch (Exception ex)
        {
          var fileLoadException = ex as FileLoadException;
          var fileNotFoundException = ex as FileNotFoundException;
          // Only load failures for assemblies whose file name contains "TeamFoundation" get the
          // installation hint; any other exception falls through to the outer handlers.
          if ((fileLoadException != null && fileLoadException.FileName.Contains("TeamFoundation")) || (fileNotFoundException != null && fileNotFoundException.FileName.Contains("TeamFoundation")))
          {
            Utils.LogMessage(MessageType.Warning, "Unable to access Team Foundation Source Control. It appears that the Visual Studio Team Foundation Client is not loaded on this machine.");
            Utils.LogMessage(MessageType.Warning, "If you have changed your Team Explorer installation since installing FinalBuilder Server, you may need to reinstall.");
            Utils.LogMessage(MessageType.Warning, "Exception details: {0}", ex.Message);

            Environment.ExitCode = cErrorExitCode;
            return;
          }

          // Rethrowing with a bare throw keeps the original stack, so the general handler below
          // can log it in full.
          throw;
        }
      }
      catch (TFSClientException tfsException)
      {
        // Client and argument errors carry a readable message, so no stack trace is logged.
        Utils.LogMessage(MessageType.Warning, tfsException.Message);

        Environment.ExitCode = cErrorExitCode;
      }
      catch (Exception ex)
      {
        Utils.LogMessage(MessageType.Warning, "An unexpected error occurred: {0}", ex.ToString());

        Environment.ExitCode = cErrorExitCode;
      }
    }
  }
}
