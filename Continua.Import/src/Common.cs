/*
 * Static helpers shared by the import: running an XPath query over a loaded XML document, adding a
 * trigger to a configuration only when no trigger with the same Id is present, counting repeated
 * strings, and rewriting names so they contain only permitted characters. The three regular
 * expressions are compiled once as static fields and reused by the two name-cleaning methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;

namespace Continua.Import
{
    public static class Common
    {
        private static readonly Regex _alphaNumericRegEx = new Regex(@"[^\w\d]", RegexOptions.IgnoreCase);
        private static readonly Regex _alphaNumericPlusDashRegEx = new Regex(@"[^\w\d\-]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Unlike the other two this one has no IgnoreCase, which changes nothing since \w, \d and
        /// \s ignore case; beyond word characters it also lets through whitespace, braces, dashes,
        /// dots, parentheses and colons.
        /// </summary>
        private static readonly Regex _nameWithSpacesRegEx = new Regex(@"[^\w\d\s\{\-\}\.\(\)\:]");

        public static XPathNodeIterator GetXmlIterator(XPathDocument doc, string xPath)
        {
            var xmlNavigator = doc.CreateNavigator();
            var xpathExp = xmlNavigator.Compile(xPath);
            return xmlNavigator.Select(xpathExp);
        }

        public static ConfigurationDTO AddTriggerToConfiguration(TriggerDTO trigger, ConfigurationDTO config)
        {
            if (trigger != null)
            {
                // Duplicates are detected by Id only, and the same config instance is returned
                // whether or not the trigger was added.
                if (config.Triggers.FirstOrDefault(x => x.Id == trigger.Id) == null)
                {
                    config.Triggers.Add(trigger);
                }
            }

            return config;
        }

        public static Dictionary<string, int> GetCount(List<string> list)
        {
            // Repeated strings collapse into one key with their count: ["a","b","a"] yields {a: 2,
            // b: 1}.
            return list.GroupBy(s => s).Select(g => new {Name = g.Key, Count = g.Count()}).ToDictionary(x => x.Name, y => y.Count);
        }

        public static string EnsureValidNameWithSpaces(string name)
        {
            name = name.Trim();
            // The first character may only be a word character, while the rest may also hold the
            // extra characters of _nameWithSpacesRegEx, so "#build/main" becomes "_build_main"; an
            // empty or all-blank name makes Substring throw.
            var firstCharacter = _alphaNumericRegEx.Replace(name.Substring(0, 1), "_");
            var rest = _nameWithSpacesRegEx.Replace(name.Substring(1), "_");
            name = firstCharacter + rest;
            return name;
        }

        public static string EnsureValidAlphanumericPlusDash(string name)
        {
            // Spaces are removed rather than replaced, then every other disallowed character
            // becomes an underscore: "my app.v2" gives "myapp_v2".
            name = name.Replace(" ", "");
            name = _alphaNumericPlusDashRegEx.Replace(name, "_");
            return name;
        }
    }
}
