/*
 * Maps a file-system entry in the XML, its Path and Recurse elements, to a "File System" plug-in
 * setup. It then looks up an existing repository watching the same directory with the same
 * recursion setting. No password property is stored, even though one is passed in.
 * GetHtmlInstructions tells the user that trigger options were not carried across.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace ImportFBS.Repositories
{
    class FileSystemRepository : Repository
    {
        public FileSystemRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval): base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("File System", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            // The Recurse text is copied as it stands, so GetMatch compares it as a string, not as
            // a bool.
            return new List<PlugInPropertyDTO>()
            {
                new PlugInPropertyDTO("DirectoryPath", xml.SelectSingleNode("Path").Value),
                new PlugInPropertyDTO("Recursive", xml.SelectSingleNode("Recurse").Value),
            };
        }

        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            string path = PlugIn.Properties.FirstOrDefault(x => x.Name == "DirectoryPath").Value;
            string recursive = PlugIn.Properties.FirstOrDefault(x => x.Name == "Recursive").Value;

            // A candidate must have both DirectoryPath and Recursive, each equal under ToLower.
            // For example, C:\Src with "True" matches c:\src with "true", but not with "false".
            // The result is null when none match.
            return repos.FirstOrDefault(x => x.PlugIn.Properties.FirstOrDefault(y => y.Name == "DirectoryPath") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "DirectoryPath").Value.ToLower() == path.ToLower() &&
                                                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Recursive") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Recursive").Value.ToLower() == recursive.ToLower());
        }

        public override string GetHtmlInstructions()
        {
            // Only {0} (Name) is filled in; no property collector help is appended for this type.
            return String.Format(@"<h2>{0} - File System Repository Created</h2>
                <p>Options regarding when a build will be triggered for this file system repository were not imported into Continua as its triggering architecture is different from FinalBuilder Server.</p>
                
            ", Name);
        }
    }
}
