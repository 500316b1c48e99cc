/*
 * Command-line entry point that reads /name=value arguments, prints help for /?, or otherwise
 * validates the data folder and credentials and connects. Once connected, it stops unless the
 * caller is an administrator and the default password passes validation. It then runs the project,
 * role and user importers in that order, all sharing one connection and the same log and report
 * paths. Any exception is caught and only its message is printed.
 */
using System;
using System.Text;
using Alphaleonis.Win32.Filesystem;
using Continua.Import;

namespace ImportFBS
{
    public class Import
    {
        #region Declarations

        /// <summary>
        /// Used when /defaultpassword is not given, and always the value shown in the help text.
        /// </summary>
        private const string DEFAULTPASSWORD = "Temp123";

        #endregion

        #region Methods

        private static void Main(string[] args)
        {
            try
            {
                // Default data folder, e.g. C:\ProgramData\RentaRel\FBServer7 on a typical
                // install.
                var rootFBSDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RentaRel",
                    "FBServer7");

                //Process parameters.
                var fbsProjectFolder = rootFBSDir;
                // Empty credentials are passed on as they are; the help text says they are only
                // needed when LDAP is not used.
                var username = "";
                var password = "";
                var defaultPassword = DEFAULTPASSWORD;
                var showHelp = false;

                // A repeated argument overwrites the earlier one, so '/username=a /username=b'
                // leaves 'b'.
                foreach (var s in args)
                {
                    // Arguments take the form /name=value; the value runs to the end, '=' included.
                    var arg = s.Split(new[] { '=' }, 2);

                    // Arguments without '=' set nothing, and unknown names are silently ignored.
                    if (arg.Length == 2)
                    {
                        // Lower-casing makes names case-insensitive, so '/UserName=x' sets
                        // username.
                        switch (arg[0].ToLower())
                        {
                            case "/fbsprojectfolder":
                                fbsProjectFolder = arg[1];
                                break;
                            case "/username":
                                username = arg[1];
                                break;
                            case "/password":
                                password = arg[1];
                                break;
                            case "/defaultpassword":
                                defaultPassword = arg[1];
                                break;
                        }

                    }

                    // This is checked for every argument, and an argument without '=' stays whole
                    // in arg[0], so '/?' anywhere in the list shows help and no import runs.
                    if (arg[0].Equals("/?")) showHelp = true;
                }

                if (showHelp)
                {
                    // Passes the constant, not defaultPassword, so the help never reflects a
                    // /defaultpassword override.
                    Console.WriteLine(GenerateHelpText(rootFBSDir, DEFAULTPASSWORD));
                    return;
                }

                var logpath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RentaRel",
                    "Continua\\Import\\FBSImportLog.txt");

                var htmlPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RentaRel",
                    "Continua\\Import\\FBSImportReport.html");

                // ReSharper disable AccessToStaticMemberViaDerivedType
                var importHelper = new ImportHelper(logpath, htmlPath);
                // ReSharper restore AccessToStaticMemberViaDerivedType

                if (importHelper.ValidateFolder(fbsProjectFolder, "fbsProjectFolder"))
                {
                    System.Net.NetworkCredential networkCredential = null;
                    // Sets networkCredential through the out parameter; on failure the program
                    // ends without importing.
                    if (importHelper.CreateNetworkCredential(username, password, out networkCredential))
                    {
                        var connection = new ContinuaConnection(logpath, networkCredential);

                        // If the connection fails, Main returns here without printing anything
                        // itself.
                        if (connection.Connect())
                        {
                            // ReSharper disable AccessToStaticMemberViaDerivedType
                            var passwordHelper = new PasswordHelper(connection, logpath, htmlPath);
                            // ReSharper restore AccessToStaticMemberViaDerivedType

                            //Ensure the user is an admin.
                            if (!passwordHelper.IsAdministrator()) return;

                            //validate password.
                            if (!passwordHelper.ValidatePassword(defaultPassword)) return;

                            // The projects and users importers receive defaultPassword for any
                            // fields that need a password, while the roles importer needs only the
                            // folder.
                            var projectImporter = new ImportFBServerProjects(connection, logpath, htmlPath);
                            projectImporter.Import(fbsProjectFolder, defaultPassword);

                            var roleImporter = new ImportFBRoles(connection, logpath, htmlPath);
                            roleImporter.Import(fbsProjectFolder);

                            var userImporter = new ImportFBUsers(connection, logpath, htmlPath);
                            userImporter.Import(fbsProjectFolder, defaultPassword);

                            // Runs only after all three imports have been called.
                            importHelper.DisplayHtmlInstructions();
                        }
                    }

                }
            }
            catch (Exception exception)
            {
                // Only the message is shown; the stack trace and inner exceptions are dropped.
                Console.WriteLine(string.Format("The following error occurred importing FinalBuilder Server to Continua: {0}", exception.Message));
            }
        }

        /// <summary>
        /// Builds one line for each supported parameter; /? itself is not listed.
        /// </summary>
        private static string GenerateHelpText(string defaultProjectFolder, string defaultPassword)
        {
            var strB = new StringBuilder();
            strB.AppendLine("parameters:");
            strB.AppendLine("/username: A Continua CI Administrator's username. This is only needed if Continua is NOT using LDAP.");
            strB.AppendLine("/password: A Continua CI Administrator's password. This is only needed if Continua is NOT using LDAP.");
            strB.AppendLine(string.Format("/fbsprojectfolder: Directory that stores your FinalBuilder Server data files. By default it passes in '{0}'", defaultProjectFolder));
            strB.AppendLine(string.Format("/defaultpassword: Password that will be used for all Continua fields that need a password. This parameter must meet Continua CI's password policy. By default it sets all password fields to '{0}'", defaultPassword));
            return strB.ToString();
        }

        #endregion
    }
}
