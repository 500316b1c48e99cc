/*
 * Turns a Jenkins project's triggers into Continua triggers and saves them through ConfigHelper. A
 * timer trigger becomes one daily placeholder trigger, and an SCM polling trigger becomes one
 * repository trigger for each repository passed in. The repositories must be the saved ones
 * returned by ImportRepositories, because each trigger refers to its repository by Id. Progress
 * goes to Log and notes to the HTML report.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Modules.Builds.Common;
using Continua.Import;

namespace ImportJenkins
{
    /// <summary>
    /// Holds a ConfigHelper built from the same connection and output paths as the base class.
    /// </summary>
    internal class ImportTriggers : JenkinsImport
    {
        private readonly ConfigHelper _configHelper;

        public ImportTriggers(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath) 
        {
            _configHelper = new ConfigHelper(conn, logPath, htmlPath);
        }
        
        /// <summary>
        /// Returns the saved triggers, timer trigger first and then the repository triggers. An
        /// empty list means nothing was saved.
        /// </summary>
        public List<TriggerDTO> ImportTriggersFromXml(XPathDocument doc, ConfigurationDTO configuration, List<RepositoryDTO> repositories)
        {
            XPathNodeIterator triggerIterator = Common.GetXmlIterator(doc, "/project/triggers");
            // Only the first /project/triggers node is read.
            triggerIterator.MoveNext();
            XPathNavigator xmlNode = triggerIterator.Current;
            List<TriggerDTO> triggers = new List<TriggerDTO>();

            // Each trigger type is looked up by its Jenkins class name as a direct child of
            // triggers.
            XPathNavigator node = xmlNode.SelectSingleNode("hudson.triggers.TimerTrigger");

            if (node != null)
            {
                TriggerDTO trigger = ImportTimerTrigger(node, configuration);
                if (trigger != null)
                {
                    triggers.Add(trigger);
                }
            }

            // Repository triggers are added only for repositories in the list passed in, so the
            // repository import has to run first.
            node = xmlNode.SelectSingleNode("hudson.triggers.SCMTrigger");

            if (node != null)
            {
                List<TriggerDTO> repoTriggers = ImportRepositoryTrigger(node, configuration, repositories);
                if (repoTriggers != null)
                {
                    foreach (TriggerDTO repoTrigger in repoTriggers)
                    {
                        triggers.Add(repoTrigger);
                    }    
                }
            }

            return triggers;
        }

        /// <summary>
        /// Any non-empty spec gives the same daily trigger; the spec text itself is not parsed, so
        /// the Jenkins schedule has to be set again by hand.
        /// </summary>
        private TriggerDTO ImportTimerTrigger(XPathNavigator triggerNode, ConfigurationDTO configuration)
        {
            // An empty spec, or an exception caught below, ends at the final return null.
            if (!string.IsNullOrEmpty(triggerNode.SelectSingleNode("spec").Value))
            {
                try
                {
                    Log.WriteLine("Importing timer trigger for configuration '{0}'", configuration.Name);
                    TriggerDTO trigger = new TriggerDTO()
                    {
                        Name = "Daily Trigger",
                        Priority = BuildPriority.Normal,
                        Enabled = true,
                        ForceRepositoryCheck = true,
                    };

                    PlugInDTO triggerPlugIn = new PlugInDTO()
                    {
                        Properties = new List<PlugInPropertyDTO>(),
                        Name = "Daily"
                    };

                    // Every day at 00:00:00Z, with an interval of 1.
                    triggerPlugIn.Properties.Add(new PlugInPropertyDTO("Repeat", "EveryDay"));
                    triggerPlugIn.Properties.Add(new PlugInPropertyDTO("RepeatInterval", "1"));
                    triggerPlugIn.Properties.Add(new PlugInPropertyDTO("Time", "00:00:00Z"));

                    trigger.PlugIn = triggerPlugIn;
                    // Returns whatever SaveTrigger gives; a null from it skips the log and HTML
                    // lines and is returned as is.
                    trigger = _configHelper.SaveTrigger(trigger, configuration);
                    
                    if (trigger != null)
                    {
                        Log.WriteLine("Successfully imported a daily time trigger for configuration '{0}'. The time and date trigger settings could not be imported. Review the trigger and configure the settings as necessary.", configuration.Name);
                        HtmlWriter.WriteLine("<h2>Daily Trigger '{0}' Created</h2>", trigger.Name);
                        HtmlWriter.WriteLine("<p>The periodic build trigger settings could not be imported into Continua. As a placeholder, Continua has created a daily trigger that will need to be configured to match your Jenkins periodic build trigger logic. This trigger can be found in the triggers section under Edit Configuration.</p>");
                    }

                    return trigger;
                }
                catch (Exception ex)
                {
                    Log.WriteLine("The following error occurred adding the daily trigger to Continua for configuration '{0}': {1}", configuration.Name, ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Makes one repository trigger for each repository when the SCM trigger has a non-empty
        /// spec. The spec is not used beyond that check, since the trigger fires on detected
        /// changesets rather than on a schedule.
        /// </summary>
        private List<TriggerDTO> ImportRepositoryTrigger(XPathNavigator triggerNode, ConfigurationDTO configuration, List<RepositoryDTO> repositories)
        {
            List<TriggerDTO> triggers = new List<TriggerDTO>();
            
            if (!string.IsNullOrEmpty(triggerNode.SelectSingleNode("spec").Value))
            {
                // Each repository has its own try, so one failed save does not stop the rest; with
                // an empty spec the list comes back empty.
                foreach (RepositoryDTO repo in repositories)
                {
                    try
                    {
                        Log.WriteLine("Importing repository trigger for configuration '{0}'", configuration.Name);
                        TriggerDTO trigger = new TriggerDTO()
                        {
                            Name = string.Format("Trigger for '{0}'", repo.Name),
                            Priority = BuildPriority.Normal,
                            Enabled = true,
                            ForceRepositoryCheck = true,
                        };

                        PlugInDTO triggerPlugIn = new PlugInDTO()
                        {
                            Properties = new List<PlugInPropertyDTO>(),
                            Name = "Repository"
                        };

                        // Links the trigger to the repository's Id from the saved DTO.
                        triggerPlugIn.Properties.Add(new PlugInPropertyDTO("RepositoryId", repo.Id.ToString()));
                        triggerPlugIn.Properties.Add(new PlugInPropertyDTO("QuietPeriod", "5"));
                        triggerPlugIn.Properties.Add(new PlugInPropertyDTO("TriggerBranchType", "AllBranches"));
                        triggerPlugIn.Properties.Add(new PlugInPropertyDTO("OnlyNotifyTriggeringUsers", "false"));

                        trigger.PlugIn = triggerPlugIn;
                        trigger = _configHelper.SaveTrigger(trigger, configuration);

                        if (trigger != null)
                        {
                            Log.WriteLine("Successfully imported a repository trigger for repository '{0}' on configuration '{1}'", repo.Name, configuration.Name);
                            HtmlWriter.WriteLine("<h2>{0} - Repository Trigger Created</h2>", trigger.Name);
                            HtmlWriter.WriteLine("<p>Continua has created a repository trigger which will start a build whenever a changeset is detected. Continua handles automatic detection of changesets so any polling schedule settings in Jenkins are not required in Continua.</p>");
                            triggers.Add(trigger);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs and moves on; the failed repository simply has no trigger in the
                        // returned list.
                        Log.WriteLine("The following error occurred adding the repository trigger to Continua for configuration '{0}': {1}", configuration.Name, ex.Message);
                    }
                }
            }

            return triggers;
            
        }
    }
}
