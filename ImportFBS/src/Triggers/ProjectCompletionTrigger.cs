/*
 * Converts a FinalBuilder Server project-completion trigger into a "Build Completed" trigger
 * plugin. The base class sets name, state and variables first. The constructor then reads the
 * completion type and the watched project's ID into the plugin properties.
 */
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System.Xml.XPath;
using Continua.Plugins.DTO;
using Continua.Modules.Builds.Actions;

namespace ImportFBS.Triggers
{
    class ProjectCompletionTrigger : Trigger
    {
        public ProjectCompletionTrigger(XPathNavigator xml)
            : base(xml)
        {
            PlugIn = new PlugInDTO();
            PlugIn.Name = "Build Completed";
            PlugIn.Properties = GetProjectCompletionProperties(xml);
        }

        private static List<PlugInPropertyDTO> GetProjectCompletionProperties(XPathNavigator xml)
        {
            var properties = new List<PlugInPropertyDTO>();
            // CompletionType is optional. When it is missing or has an unknown value, no TriggerOn
            // property is added.
            if (xml.SelectSingleNode("CompletionType") != null)
            {
                switch (xml.SelectSingleNode("CompletionType").Value)
                {
                    case "Success":
                        properties.Add(new PlugInPropertyDTO("TriggerOn", "OnSuccess"));
                        break;
                    case "Failure":
                        properties.Add(new PlugInPropertyDTO("TriggerOn", "OnFailure"));
                        break;
                    case "Any":
                        // "Any" maps to firing on both success and failure.
                        properties.Add(new PlugInPropertyDTO("TriggerOn", "OnEither"));
                        break;
                    default:
                        break;
                }
            }

            // ProjectID must exist in the XML because .Value is read directly. An empty ID is left
            // out.
            string fbsProjectID = xml.SelectSingleNode("ProjectID").Value;
            if (!string.IsNullOrEmpty(fbsProjectID))
            {
                properties.Add(new PlugInPropertyDTO("FBSProjectID", fbsProjectID));
            }

            return properties;
        }
    }
}
