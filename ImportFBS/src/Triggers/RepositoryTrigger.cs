/*
 * Converts a FinalBuilder Server source-control trigger into a "Repository" trigger plugin linked
 * to a repository that has already been resolved. The quiet period comes from the XML, and the
 * branch settings are fixed defaults.
 */
using System.Collections.Generic;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using System.Xml.XPath;

namespace ImportFBS.Triggers
{
    class RepositoryTrigger : Trigger
    {
        public RepositoryTrigger(XPathNavigator xml, RepositoryDTO repo)
            : base(xml)
        {
            PlugIn = new PlugInDTO();
            PlugIn.Name = "Repository";
            PlugIn.Properties = GetRepositoryTriggerProperties(xml, repo);
            // This repeats the base constructor's rule: only the exact text "true" enables the
            // trigger.
            Enabled = xml.SelectSingleNode("Active").Value == "true" ? true : false;
        }


        private List<PlugInPropertyDTO> GetRepositoryTriggerProperties(XPathNavigator xml, RepositoryDTO repo)
        {
            var properties = new List<PlugInPropertyDTO>();
            // Without a repository, the trigger is created with no RepositoryId link.
            if (repo != null)
            {
                properties.Add(new PlugInPropertyDTO("RepositoryId", repo.Id.ToString()));
            }

          
            // TriggerDelay is copied unchanged as the quiet period and must be present in the XML.
            properties.Add(new PlugInPropertyDTO("QuietPeriod", xml.SelectSingleNode("TriggerDelay").Value));
            // All branches are watched, with an empty pattern, whatever the source trigger
            // specified.
            properties.Add(new PlugInPropertyDTO("TriggerBranchType", "AllBranches"));
            properties.Add(new PlugInPropertyDTO("BranchPattern", ""));
            properties.Add(new PlugInPropertyDTO("OnlyNotifyTriggeringUsers", "false"));
            return properties;
        }
    }
}
