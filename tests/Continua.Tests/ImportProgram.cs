using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Continua.Shared.WCF.Client;

namespace Continua.Tests
{
    /// <summary>
    /// Runs an import program as its users run it (dotnet X.dll /name=value …) against the
    /// stand-in server the test started, and reads the server back through the service contracts.
    /// </summary>
    public static class ImportProgram
    {
        public static string Run(string project, string program, params string[] args)
        {
            // Only standard output is redirected; standard error and the exit code are not
            // returned.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // ArgumentList passes each entry as one argument, so values with spaces need no
            // quoting.
            start.ArgumentList.Add(Paths.Output(project, program + ".dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public static T Query<TService, T>(Func<TService, T> call) where TService : class
        {
            // The client is disposed once call returns, which is why the tests materialise results
            // with ToArray or Count inside it.
            using (var client = ServiceClientFactory<TService>.CreateClient(new GenericIdentity("admin")))
                return call(client.Proxy);
        }

        public static string NewFolder(params (string Name, string Text)[] files)
        {
            // Each call gets a new, uniquely named temporary folder; it is not removed afterwards.
            var folder = Directory.CreateTempSubdirectory("import").FullName;
            foreach (var file in files)
            {
                // Names may contain subfolders such as jobs/A/config.xml, so each parent folder is
                // created first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file.Name)));
                File.WriteAllText(Path.Combine(folder, file.Name), file.Text);
            }
            return folder;
        }
    }
}
