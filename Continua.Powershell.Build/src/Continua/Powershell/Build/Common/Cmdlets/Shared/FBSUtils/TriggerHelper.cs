/*
 * Builds a TriggerDTO for a time-based trigger from its XML element. Name, description and the
 * active flag come from child elements, while frequency and start time come from a Properties list
 * of PropertyName/Value pairs. The frequency code selects the plugin name, and the start time
 * becomes a single Time property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace Continua.Powershell.Build.Common.Cmdlets.Shared.FBSUtils
{
    static class TriggerHelper
    {
        private const string DAILY = "Daily";
        private const string MONTHLY = "Monthly";
        private const string ONCEOFF = "Once Off";
        private const string WEEKLY = "Weekly";
        private const string PERIODIC = "Periodic";


        private static XPathNodeIterator GetTriggerPropertiesFromXml(XPathNavigator curr)
        {
            // The element is re-parsed as its own document so that the absolute path starts at it;
            // the path only matches if the trigger element is named TriggerDef.
            return FBSCommon.GetXmlIterator(new XPathDocument(new StringReader(curr.OuterXml)), "/TriggerDef/Properties/Property");
        }

        private static TriggerDTO GetBaseTriggerProperties(XPathNavigator curr)
        {
            var trig = new TriggerDTO();
            trig.Name = curr.SelectSingleNode("Name").Value;
            trig.Description = curr.SelectSingleNode("Description").Value;
            // Only the exact lowercase text 'true' enables the trigger; 'True' or '1' leave it
            // disabled.
            trig.Enabled = (curr.SelectSingleNode("Active").Value == "true");
            return trig;
        }

        public static TriggerDTO GetTimeTrigger(XPathNavigator curr)
        {
            var trig = GetBaseTriggerProperties(curr);
            trig.PlugIn = new PlugInDTO();
            Dictionary<string, string> props = GetProperties(curr);
            trig.PlugIn.Name = GetTimeFrequency(props);
            // When StartDateTime is absent, GetStartDateTime returns null, and that null is added
            // as is.
            trig.PlugIn.Properties.Add(GetStartDateTime(props));
            return trig;
        }

        private static Dictionary<string, string> GetProperties(XPathNavigator curr)
        {
            XPathNodeIterator trigProps = GetTriggerPropertiesFromXml(curr);
            var props = new Dictionary<string, string>();
            while (trigProps.MoveNext())
            {
                // Dictionary.Add throws ArgumentException if two properties share a PropertyName,
                // which ends the whole conversion.
                props.Add(trigProps.Current.SelectSingleNode("PropertyName").Value, trigProps.Current.SelectSingleNode("Value").Value);
            }
            return props;
        }

        private static string GetTimeFrequency(Dictionary<string, string> properties)
        {
            if (properties.ContainsKey("Frequency"))
            {
                // Frequency codes 0 to 4 map to Daily, Weekly, Monthly, Once Off and Periodic. A
                // missing or unknown code gives an empty plugin name.
                switch (properties["Frequency"])
                {
                    case "0":
                        return DAILY;
                    case "1":
                        return WEEKLY;
                    case "2":
                        return MONTHLY;
                    case "3":
                        return ONCEOFF;
                    case "4":
                        return PERIODIC;
                    default:
                        return "";
                }
            }
            return "";
        }

    
        private static PlugInPropertyDTO GetStartDateTime(Dictionary<string, string> properties)
        {
            if (properties.ContainsKey("StartDateTime"))
            {
                // The XML dateTime is converted to local time, and only the time of day is kept.
                // The components are not zero-padded, so 09:05:00 becomes '9:5:0'.
                DateTime datetime = XmlConvert.ToDateTime(properties["StartDateTime"], XmlDateTimeSerializationMode.Local);
                string time = string.Format("{0}:{1}:{2}", datetime.Hour, datetime.Minute, datetime.Second);
                return new PlugInPropertyDTO("Time", time);
            }
            return null;
        }
    }
}
