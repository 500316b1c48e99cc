/*
 * Shared base for triggers imported from FinalBuilder Server trigger definitions. The constructor
 * copies name, description and active state, and collects the trigger's active variable overrides
 * into a dictionary. Derived classes then build PlugIn and may load the remaining trigger
 * properties into fBSProperties with GetTriggerPropertiesFromXml. GetfBSProperty turns single
 * entries into plugin properties. ConvertToTriggerDTO copies the result into a plain TriggerDTO
 * for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Actions;
using Continua.Plugins.DTO;
using System.Xml.XPath;
using System.IO;
using Continua.Shared.Extensions;
using Continua.Import;

namespace ImportFBS
{
    abstract class Trigger : TriggerDTO
    {
        /// <summary>
        /// This is not filled in here. GetfBSProperty returns null for every key until a derived
        /// class assigns it.
        /// </summary>
        protected Dictionary<string, string> fBSProperties;

        protected Trigger(XPathNavigator xml)
            : base()
        {
            Name = xml.SelectSingleNode("Name").Value;
            Description = xml.SelectSingleNode("Description").Value;
            // Only the exact text "true" enables the trigger. "True" or "1" leave it disabled.
            Enabled = (xml.SelectSingleNode("Active").Value == "true") ? true : false;
            OverriddenVariables = GetTriggerVariablesFromXml(xml);
        }

        public TriggerDTO ConvertToTriggerDTO()
        {
            TriggerDTO dto = new TriggerDTO
                                 {
                                     Name = Name,
                                     Description = Description,
                                     Enabled = Enabled,
                                     OverriddenVariables = OverriddenVariables,
                                     PlugIn = PlugIn,
                                     Priority = Priority
                                 };
            // An empty set of overrides is sent as null instead of an empty dictionary.
            if (dto.OverriddenVariables != null && dto.OverriddenVariables.Count == 0)
            {
                dto.OverriddenVariables = null;
            }
            return dto;
        }

        /// <summary>
        /// Get the trigger properties from the XML.
        /// </summary>
        /// <param name="xml">The trigger node xml</param>
        /// <returns></returns>
        protected Dictionary<string, string> GetTriggerPropertiesFromXml(XPathNavigator xml)
        {
            XPathNodeIterator properties = GetPropertiesXml(xml);

            var dictionary = new Dictionary<string,string>();
            while(properties.MoveNext())
            {
                // Dictionary.Add throws if two Property elements share a PropertyName, so names
                // must be unique within one trigger.
                dictionary.Add(properties.Current.SelectSingleNode("PropertyName").Value, properties.Current.SelectSingleNode("Value").Value);
            }
            return dictionary;
        }

        private static XPathNodeIterator GetPropertiesXml(XPathNavigator xml)
        {
            // Re-parsing makes the absolute path start at this element, so the element must be
            // named TriggerDef.
            var xmlDoc = new XPathDocument(new StringReader(xml.OuterXml));
            return Common.GetXmlIterator(xmlDoc, "/TriggerDef/Properties/Property");
        }

        private Dictionary<string,string> GetTriggerVariablesFromXml(XPathNavigator xml)
        {
            XPathNodeIterator variables = GetVariablesXml(xml);
            var dictionary = new Dictionary<string, string>();
            while (variables.MoveNext())
            {
                // Only active variables reach this loop. A repeated variable name among them makes
                // Add throw.
                dictionary.Add(variables.Current.SelectSingleNode("Name").Value, variables.Current.SelectSingleNode("Value").Value);
            }
            return dictionary;
        }

        private static XPathNodeIterator GetVariablesXml(XPathNavigator xml)
        {
            if (xml != null)
            {
                var xmlDoc = new XPathDocument(new StringReader(xml.OuterXml));
                // Inactive variable definitions are left out by the IsActive='true' filter.
                return Common.GetXmlIterator(xmlDoc, "/TriggerDef/TriggerVariables/VariableDef[IsActive='true']");
            }
            return null;
        }

        /// <summary>
        /// Uses the dictionary of FinalBuilderServer properties and sets a Continua Event's Action Property if the passed in FBS key exists in
        /// the dictionary.
        /// </summary>
        /// <param name="key">The FBS key that the function looks for in the dictionary.</param>
        /// <param name="pluginPropertyName">The Continua Plugin's property name.</param>
        /// <returns>A Continua plugin property</returns>
        protected PlugInPropertyDTO GetfBSProperty(string key, string pluginPropertyName)
        {
            // A missing dictionary or key gives null rather than an exception, so callers must
            // handle a null property.
            if (fBSProperties != null && fBSProperties.ContainsKey(key))
            {
                return new PlugInPropertyDTO(pluginPropertyName, fBSProperties[key]);
            }
            return null;
        }
    }
}
