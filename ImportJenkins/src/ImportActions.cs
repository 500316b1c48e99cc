/*
 * Turns the build steps of one Jenkins job's config document into Continua build actions and
 * attaches them to a configuration as a new stage. Each child of /project/builders that is a batch
 * file, Ant or MSBuild builder becomes a matching action, and other builder types are skipped. The
 * actions are chained through their Next property into a linked list, and its head is serialised
 * and passed to the config helper to create the stage. The converters append headings to a shared
 * HTML buffer, which reaches the report only once a stage has been created.
 */
using System;
using System.Linq;
using System.Xml.XPath;
using Continua.Import;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping.Common;

namespace ImportJenkins
{
    /// <summary>
    /// ImportProjects creates one instance and reuses it for every job, which is why the HTML
    /// buffer is reset at the start of each call.
    /// </summary>
    class ImportActions : JenkinsImport
    {
        private readonly ConfigHelper _configHelper;
        /// <summary>
        /// Holds one heading per action converted during the current call. It is written out just
        /// before the setup notes.
        /// </summary>
        private string _actionHtmlToWrite = "";

        public ImportActions(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
        {
            _configHelper = new ConfigHelper(conn, logPath, htmlPath);
        }

        public void ImportActionsFromXml(XPathDocument doc, ConfigurationDTO config)
        {
            try
            {
                // Actions are imported only into a configuration that exists and has no stages
                // yet. A configuration that already has stages is left untouched.
                if (config != null && (config.Stages == null || config.Stages.Count == 0))
                {
                    var iterator = Common.GetXmlIterator(doc, "/project/builders");
                    // baseAction is the head and lastAction the tail of the list. Both are
                    // declared outside the loop over builders nodes, so the chain spans all of
                    // them.
                    Continua.Stepping.Common.Action baseAction = null;
                    Continua.Stepping.Common.Action lastAction = null;

                    // Clears headings left over from the previous job.
                    _actionHtmlToWrite = "";
                    while (iterator.MoveNext())
                    {
                        // Every child node type is returned, so text or comment nodes also reach
                        // the switch and fall through to the default.
                        var children = iterator.Current.SelectChildren(XPathNodeType.All);
                        while (children.MoveNext())
                        {
                            Continua.Stepping.Common.Action action = null;
                            switch (children.Current.Name)
                            {
                                case "hudson.tasks.BatchFile":
                                    action = CreateDosCommandAction(children);
                                    break;

                                case "hudson.tasks.Ant":
                                    action = CreateAntAction(children);
                                    break;

                                case "hudson.plugins.msbuild.MsBuildBuilder":
                                    action = CreateMSBuildAction(children);
                                    break;
                                    
                                default:
                                    break;
                            }

                            //assign action to linked list
                            if (action != null)
                            {
                                // The first converted action becomes the head, and each later one
                                // is linked after the current tail. Example: batch, an unsupported
                                // builder, then Ant gives head = batch and batch.Next = Ant, with
                                // no gap left for the unsupported one.
                                if (baseAction == null)
                                    baseAction = action;
                                else
                                {
                                    if(lastAction != null)
                                        lastAction.Next = action;
                                }

                                lastAction = action;
                            }
                        }

                        //add the created actions as the stage steps.
                        if (baseAction != null)
                        {
                            // Only the head is passed to the serializer; the other actions are
                            // reachable from it only through the Next links set above.
                            var serialisedActions = ActionSerializer.Serialize(baseAction);
                            if (!string.IsNullOrEmpty(serialisedActions))
                            {
                                //Create stage with this step.
                                var stg = _configHelper.CreateStage(config, serialisedActions);

                                // The headings and setup notes are written only when a stage came
                                // back. Otherwise the buffer is simply dropped at the next reset.
                                if (stg != null)
                                {
                                    if (!string.IsNullOrEmpty(_actionHtmlToWrite))
                                        HtmlWriter.WriteLine(_actionHtmlToWrite);

                                    HtmlWriter.WriteLine(@"
                                    <p>Build actions have been created in Continua. Please check the following to correctly configure the newly created actions.
                                    <ul>
                                        <li>Any references to relative files or file paths will need to be updated to reflect the Continua environment. 
                                            It is recommended that any files referenced are stored in a continua repository. 
                                            Once they are in a repository they can be accessed with the following syntax: $MyRepository$/src/myfile.txt. For more information see the Continua Wiki.</li>
                                        <li>All imported actions must use a Property Collector to link the executable action to the Continua Action. 
                                            Most property collectors are configured on Continua install however additional property collectors may need to be added for special circumstances. 
                                            Property collectors can be found under the Administration section.</li>
                                    </ul>
                                    </p>");
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The whole exception is logged, not just its message. The caller goes on to
                // import triggers for the same job afterwards.
                Log.WriteLine("The following error occurred importing build actions into Continua: {0}", e);
            }
        }

        /// <summary>
        /// Returns everything after the first occurrence of c. When c is absent, IndexOf gives -1
        /// and the whole string comes back. Example: "/v:m" with ':' gives "m", and "/t:a:b" gives
        /// "a:b".
        /// </summary>
        static string GetSubString(string str, char c)
        {
            return str.Substring(str.IndexOf(c) + 1);
        }

        #region Action conversions
        //Returns Run DOS CMD Action from Windows Batch XML
        private RunDosCommandAction CreateDosCommandAction(XPathNodeIterator children)
        {
            try
            {
                var action = new RunDosCommandAction();

                action.Name = "Run DOS Command / Batch File [${Command}]";
                // A batch step without a command node yields no action and adds no heading.
                if (children.Current.SelectSingleNode("command") == null)
                    return null;

                action.Command = children.Current.SelectSingleNode("command").Value;

                // The working directory is a fixed literal and is not taken from the Jenkins step.
                action.WorkingDirectory = "WorkingDirectory";
                action.WaitForCommandCompletion = true;
                action.LogCommandOutput = true;
                // The action counts as failed unless the command exits with code 0.
                action.CheckExitCode = true;
                action.ExitCodeOperator = ExitCodeEqualityOperator.Equal;
                action.ExpectedExitCode = 0;

                // The heading is appended only after the conversion has fully succeeded.
                this._actionHtmlToWrite += @"<h2>Run DOS Command / Batch File action created</h2>";

                return action;
            }
            catch
            {
                // Any exception gives null, which the caller treats the same as an unsupported
                // builder.
                Log.WriteLine("Unable to load Windows Batch command into Continua. This action will need to be added manually.");
                return null;
            }
        }

        //Returns AntAction from Ant XML
        private AntAction CreateAntAction(XPathNodeIterator children)
        {
            try
            {
                var action = new AntAction();
                

                action.Name = "Ant [${BuildFile}]";
                // Targets are split on newlines, one target per line. Example: "clean\ncompile"
                // gives two targets, and a trailing newline adds an empty third entry.
                if (children.Current.SelectSingleNode("targets") != null)
                    action.AntTargets = System.Text.RegularExpressions.Regex.Split(children.Current.SelectSingleNode("targets").Value, "\n");

                // When the buildFile node is missing, BuildFile is not set. An empty value falls
                // back to build.xml. A multi-line value keeps its first line, so
                // "main.xml\nother.xml" gives "main.xml".
                if (children.Current.SelectSingleNode("buildFile") != null)
                {
                    var buildFile = children.Current.SelectSingleNode("buildFile").Value;
                    if (string.IsNullOrEmpty(buildFile))
                        buildFile = "build.xml";
                    if (buildFile.Contains("\n"))
                        buildFile = System.Text.RegularExpressions.Regex.Split(buildFile, "\n").First();
                    action.BuildFile = buildFile;
                }
                // Properties follow the same one-per-line split as the targets.
                if (children.Current.SelectSingleNode("properties") != null)
                    action.Properties = System.Text.RegularExpressions.Regex.Split(children.Current.SelectSingleNode("properties").Value, "\n");

                this._actionHtmlToWrite += @"<h2>Ant action created</h2>";
                return action;
            }
            catch
            {
                Log.WriteLine("Unable to load Ant Action into Continua. This action will need to be added manually.");
                return null;
            }
        }

        // Returns MSBuild Action from MSBuild XML (contained within jenkins' plugin)
        private MSBuildAction CreateMSBuildAction(XPathNodeIterator children)
        {
            try
            {
                var action = new MSBuildAction();

                action.Name = "MSBuild [${ProjectFile}]";
                // The project file is copied as written; without an msBuildFile node it is left
                // unset.
                if (children.Current.SelectSingleNode("msBuildFile") != null)
                    action.ProjectFile = children.Current.SelectSingleNode("msBuildFile").Value;

                                // Arguments are split on single spaces. Each part is compared
                                // case-insensitively with the long and short form of a switch, and
                                // parts that match no switch are ignored.
                                if (children.Current.SelectSingleNode("cmdLineArgs") != null)
                                {
                                    var parts = children.Current.SelectSingleNode("cmdLineArgs").Value.Split(' ');
                                    foreach (var part in parts)
                                    {
                                        string subStr = null;
                                        // The long and short MSBuild level names map to the same
                                        // level. An unknown level leaves Verbosity as it was, and
                                        // a later verbosity switch overwrites an earlier one.
                                        if (part.ToLower().StartsWith("/verbosity:") || part.ToLower().StartsWith("/v:"))
                                        {
                                            subStr = GetSubString(part, ':');
                                            switch (subStr.ToLower())
                                            {
                                                case "quiet":
                                                case "q":
                                                    action.Verbosity = Verbosity.Quiet;
                                                    break;

                                                case "minimal":
                                                case "m":
                                                    action.Verbosity = Verbosity.Minimal;
                                                    break;

                                                case "normal":
                                                case "n":
                                                    action.Verbosity = Verbosity.Normal;
                                                    break;

                                                case "detailed":
                                                case "d":
                                                    action.Verbosity = Verbosity.Detailed;
                                                    break;

                                                case "diagnostic":
                                                case "diag":
                                                    action.Verbosity = Verbosity.Diagnostic;
                                                    break;

                                                default:
                                                    break;
                                            }
                                        }
                                        else if (part.ToLower().StartsWith("/maxcpucount:") || part.ToLower().StartsWith("/m:"))
                                        {
                                            subStr = GetSubString(part, ':');
                                            // Example: "/m:4" gives 4, while "/m:" or
                                            // "/maxcpucount:x" gives 1. A bare "/m" has no colon,
                                            // so it is not matched at all.
                                            var val = 1;
                                            // A value that is not a number keeps the default of 1.
                                            if (!int.TryParse(subStr, out val))
                                                val = 1;
                                            action.MaxCPUCount = val;
                                        }
                                        else if (part.ToLower().StartsWith("/target:") || part.ToLower().StartsWith("/t:"))
                                        {
                                            subStr = GetSubString(part, ':');
                                            // Commas become semicolons, and repeated target
                                            // switches are joined with a single ';'. Example:
                                            // "/t:Clean,Build" followed by "/t:Test" gives
                                            // "Clean;Build;Test".
                                            subStr = subStr.Replace(',',';');
                                            if(action.Targets == null)
                                                action.Targets=subStr;
                                            else
                                            {
                                                if (action.Targets.EndsWith(";"))
                                                    action.Targets += subStr;
                                                else
                                                    action.Targets += string.Format(";{0}", subStr);
                                            }
                                        }
                                        else if (part.ToLower().StartsWith("/property:") || part.ToLower().StartsWith("/p:"))
                                        {
                                            subStr = GetSubString(part, ':');
                                            // Properties are split on both ';' and ','. Later
                                            // switches are merged with Union, which also drops
                                            // exact duplicates. Example: "/p:A=1;B=2" then
                                            // "/p:B=2,C=3" gives A=1, B=2 and C=3.
                                            var props = subStr.Split(';', ',');
                                            if(action.Properties == null || action.Properties.Length == 0)
                                                action.Properties = props;
                                            else
                                                action.Properties=action.Properties.Union(props).ToArray();
                                        }
                                        else if (part.ToLower().StartsWith("/toolsversion:") || part.ToLower().StartsWith("/tv:"))
                                        {
                                            subStr = GetSubString(part, ':');
                                            // Only "2", "3.5" and "4" map to named namespaces. Any
                                            // other value, such as "12.0", is stored as the Custom
                                            // namespace with the raw text as its custom property.
                                            switch (subStr.ToLower())
                                            {
                                                case "2":
                                                    action.PropertyNamespace = "DotNet 2.0";
                                                    break;
                                                case "3.5":
                                                    action.PropertyNamespace = "DotNet 3.5";
                                                    break;
                                                case "4":
                                                    action.PropertyNamespace = "DotNet 4.0";
                                                    break;
                                                default:
                                                    action.PropertyNamespace = "Custom";
                                                    action.CustomProperty = subStr;
                                                    break;
                                            }
                                        }
                                    }
                                }

                // Added only when no exception was thrown above, so a failed conversion leaves no
                // heading.
                this._actionHtmlToWrite += @"<h2>MSBuild Action Created</h2>";
                return action;
            }
            catch
            {
                Log.WriteLine("Unable to load MSBuild Action into Continua. This action will need to be added manually.");
                return null;
            }
        }
        #endregion
    }
}
