/*
 * Builds a Git plug-in setup from the RemoteRepository and RemoteBranch elements of the XML, then
 * finds an existing repository with the same URL and branch settings. A missing or empty
 * RemoteBranch means all branches with master as the default; otherwise that branch is both the
 * single branch and the default. The password is the caller's default and Recursive is fixed to
 * true. GetHtmlInstructions warns that the remote repository was used as the URL and that
 * credentials need configuring.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace ImportFBS.Repositories
{
    class GitRepository : Repository
    {
        public GitRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval) : base(xml, fbsDefaultPollingInterval)
        {
            PlugIn = new PlugInDTO("Git", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            var properties = new List<PlugInPropertyDTO>();
            
            properties.Add(new PlugInPropertyDTO("RepositoryURL", xml.SelectSingleNode("RemoteRepository").Value));
            // SelectSingleNode returns null when the element is absent, so that is checked before
            // Value is read. An element that is present but empty is treated the same as an absent
            // one.
            if (xml.SelectSingleNode("RemoteBranch") == null || xml.SelectSingleNode("RemoteBranch").Value == "")
            {
                // The fallback stores Branch = AllBranches and DefaultBranch = master. Two imports
                // of the same URL without a branch therefore match each other.
                properties.Add(new PlugInPropertyDTO("Branch", "AllBranches"));
                properties.Add(new PlugInPropertyDTO("DefaultBranch", "master"));
            }
            else
            {
                // For example, RemoteBranch "develop" gives Branch = SingleBranch and
                // DefaultBranch = develop.
                properties.Add(new PlugInPropertyDTO("Branch", "SingleBranch"));
                properties.Add(new PlugInPropertyDTO("DefaultBranch", xml.SelectSingleNode("RemoteBranch").Value));
            }
            properties.Add(new PlugInPropertyDTO("Password", defaultPassword));
            // Recursive is always "true" and is never read from the XML. It takes no part in
            // GetMatch.
            properties.Add(new PlugInPropertyDTO("Recursive", "true"));

            return properties;
        }

        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null)
            {
                return null;
            }

            string url = PlugIn.Properties.FirstOrDefault(x => x.Name == "RepositoryURL").Value;
            string branch = PlugIn.Properties.FirstOrDefault(x => x.Name == "Branch").Value;
            string defaultBranch = PlugIn.Properties.FirstOrDefault(x => x.Name == "DefaultBranch").Value;

            // URL, Branch and DefaultBranch must all be present and equal under ToLower, so
            // SingleBranch/develop does not match AllBranches/master for the same URL. Password
            // and Recursive are not compared, and the first candidate that matches is returned.
            return repos.FirstOrDefault(x => x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepositoryURL") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepositoryURL").Value.ToLower() == url.ToLower() &&
                                                    x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Branch") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Branch").Value.ToLower() == branch.ToLower() &&
                                                    x.PlugIn.Properties.FirstOrDefault(y => y.Name == "DefaultBranch") != null && x.PlugIn.Properties.FirstOrDefault(y => y.Name == "DefaultBranch").Value.ToLower() == defaultBranch.ToLower());
        }

        public override string GetHtmlInstructions()
        {
            // {0} is Name and {1} is the collector help for the "Git" plug-in.
            return String.Format(@"<h2>{0} - Git Repository Created</h2>
                <p>When importing Git repositories, Continua uses the 'Remote Respository' field as the Git 'Repository Url'. If this is not the correct property to use then you will need to configure the Repository Url to point to the correct location.</p>
                <p>The newly created Git repository has used the default password. Please configure this repository's username and password credentials so that it can correctly connect to your Git source.</p>
                {1}
            ", Name, GetPropertyCollectorHelp("Git"));
        }
    }
}
