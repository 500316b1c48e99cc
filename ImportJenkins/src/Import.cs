/*
 * Parses slash-prefixed name=value arguments, then runs a chain of checks before any Jenkins job
 * is imported. Each step continues only when the previous one succeeds: the Jenkins folder is
 * validated, credentials are built, a connection is opened, the connected user must be an
 * administrator and the default password must pass validation. Only then are the projects imported
 * and the HTML instructions displayed. The log and report paths are fixed under the common
 * application data folder, and every helper created in the run shares them. An exception escaping
 * the chain is reported on the console by its message only.
 */
using System;
using System.Text;
using Alphaleonis.Win32.Filesystem;
using Continua.Import;

namespace ImportJenkins
{
    internal class Import
    {
        /// <summary>
        /// Jenkins home folder used when no /jenkinsfolder argument is given; the help text also
        /// shows it.
        /// </summary>
        private const string JENKINSFOLDER = "C:/Program Files (x86)/Jenkins";
        /// <summary>
        /// Used when no /defaultpassword argument is given; the help text echoes it as the default.
        /// </summary>
        private const string DEFAULTPASSWORD = "Temp123";

        private static void Main(string[] args)
        {
            var jenkinsFolder = JENKINSFOLDER;
            // Username and password stay empty unless given, and are handed to the credential
            // helper as they are.
            var username = "";
            var password = "";
            var defaultPassword = DEFAULTPASSWORD;
            var isHelp = false;

            foreach (var arg in args)
            {
                // The value runs to the end of the argument, so "/password=a=b" gives "a=b".
                var argparts = arg.Split(new[] { '=' }, 2);

                // An argument without '=' is ignored unless it is exactly /?. Names are matched
                // case-insensitively, while values keep their case.
                if (argparts.Length == 2)
                {
                    switch (argparts[0].ToLower())
                    {
                        case "/jenkinsfolder":
                            jenkinsFolder = argparts[1];
                            break;
                        case "/username":
                            username = argparts[1];
                            break;
                        case "/password":
                            password = argparts[1];
                            break;
                        case "/defaultpassword":
                            defaultPassword = argparts[1];
                            break;

                        // Unrecognised names are skipped without any message.
                        default:
                            break;
                    }
                }
                else if (argparts[0] == "/?")
                    isHelp = true;
            }

            // When /? appears anywhere, help is printed and nothing is imported, whatever the
            // other arguments were.
            if (isHelp)
            {
                // The constants are passed rather than the parsed values, so help always lists the
                // built-in defaults.
                Console.WriteLine(GenerateHelpText(JENKINSFOLDER, DEFAULTPASSWORD));
                return;
            }

            try
            {
                //Set log and html paths.
                var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaRel", "Continua", "Import", "JenkinsImportLog.txt");
                var htmlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RentaRel", "Continua", "Import", "JenkinsImportReport.html");

                var importHelper = new ImportHelper(logPath, htmlPath);
                // Nothing is created, not even the connection, unless the folder check passes.
                if (importHelper.ValidateFolder(jenkinsFolder, "jenkinsFolder"))
                {
                    System.Net.NetworkCredential credentials = null;
                    if (importHelper.CreateNetworkCredential(username, password, out credentials))
                    {
                        var conn = new ContinuaConnection(logPath, credentials);
                        if (conn.Connect())
                        {
                            //Validate password requirement if not LDAP user
                            var helper = new PasswordHelper(conn, logPath, htmlPath);
                            // Returning here skips both the import and the HTML instructions.
                            if (!helper.IsAdministrator())
                                return;

                            if (!helper.ValidatePassword(defaultPassword))
                                return;

                            // The default password passed here is the value given to password
                            // fields in the imported data.
                            var imp = new ImportProjects(conn, logPath, htmlPath);
                            imp.Import(jenkinsFolder, defaultPassword);

                            //Display the instructions if everything was OK.
                            importHelper.DisplayHtmlInstructions();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is printed, so the stack trace of the failure is not shown.
                Console.WriteLine("The following error occurred importing Jenkins to Continua: {0}", e.Message);
            }
        }

        /// <summary>
        /// Builds the /? text one parameter per line from the defaults it is given.
        /// </summary>
        static string GenerateHelpText(string jenkinsFolder, string defaultPassword)
        {
            var help = new StringBuilder();
            help.AppendLine("parameters:");
            help.AppendLine("/username: A Continua CI Administrator's username. This is only needed if Continua is NOT using LDAP.");
            help.AppendLine("/password: A Continua CI Administrator's password. This is only needed if Continua is NOT using LDAP.");
            help.AppendLine(string.Format("/jenkinsfolder: The home directory of Jenkins. The directory can be found under the configure section of jenkins. By default it passes in {0}", jenkinsFolder));
            help.AppendLine("/logpath: The directory / .txt file where log information will be written. By default it writes to the /jenkinsfolder.");
            help.AppendLine("/instructionspath: The directory / .html file where instructions regarding getting the imported projects will be written. By default it writes to the /jenkinsfolder.");
            help.AppendLine(string.Format("/defaultpassword: Password that gets used for all Continua fields that need a password. By default this is set to '{0}'", defaultPassword));

            return help.ToString();
        }
    }
}
