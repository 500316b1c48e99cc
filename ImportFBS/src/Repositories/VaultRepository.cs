/*
 * Builds a Vault repository definition from a FinalBuilder Server XML element, and looks for an
 * existing repository that has the same connection. The constructor fills PlugIn through
 * GetPluginProperties, using the caller's default password in place of any stored one. GetMatch
 * compares four of those properties against each candidate's plugin properties.
 * GetHtmlInstructions tells the user which field must be re-entered by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace ImportFBS.Repositories
{
    class VaultRepository : Repository
    {
        public VaultRepository(XPathNavigator xml, string defaultPassword, string fbsDefaultPollingInterval)
            : base(xml, fbsDefaultPollingInterval)
        {
            // PlugIn must be set here because GetMatch reads its Host, Repository, RepoPath and
            // EnableSSL values.
            PlugIn = new PlugInDTO("Vault", GetPluginProperties(xml, defaultPassword));
        }

        protected override List<PlugInPropertyDTO> GetPluginProperties(XPathNavigator xml, string defaultPassword)
        {
            return new List<PlugInPropertyDTO>
                       {
                           new PlugInPropertyDTO("Host", xml.SelectSingleNode("Host").Value),
                           new PlugInPropertyDTO("EnableSSL",xml.SelectSingleNode("UseSSL").Value),
                           new PlugInPropertyDTO("UserName",xml.SelectSingleNode("Username").Value),
                           new PlugInPropertyDTO("Password",defaultPassword),
                           new PlugInPropertyDTO("Repository",xml.SelectSingleNode("Repository").Value),
                           new PlugInPropertyDTO("RepoPath",xml.SelectSingleNode("RepositoryPath").Value)                           
                        };
        }

        public override RepositoryDTO GetMatch(IEnumerable<RepositoryDTO> repos)
        {
            if (repos == null) { return null; }

            // Each lookup takes .Value directly, so all four properties must be present on PlugIn.
            // The constructor guarantees this.
            string host = PlugIn.Properties.FirstOrDefault(x => x.Name == "Host").Value;
            string repository = PlugIn.Properties.FirstOrDefault(x => x.Name == "Repository").Value;
            string repoPath = PlugIn.Properties.FirstOrDefault(x => x.Name == "RepoPath").Value;
            string enableSSL = PlugIn.Properties.FirstOrDefault(x => x.Name == "EnableSSL").Value;
            // A repository matches only when Host, Repository, RepoPath and EnableSSL all exist on
            // it and are equal ignoring case. For example, host "vault.local" with EnableSSL
            // "True" matches "VAULT.LOCAL" with "true", but not "false". The first match wins, and
            // the result is null when there is none.
            return repos.FirstOrDefault(
                x => x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Host") != null &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Host").Value.ToLower() == host.ToLower() &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Repository") != null &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "Repository").Value.ToLower() == repository.ToLower() &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepoPath") != null &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "RepoPath").Value.ToLower() == repoPath.ToLower() &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "EnableSSL") != null &&
                     x.PlugIn.Properties.FirstOrDefault(y => y.Name == "EnableSSL").Value.ToLower() == enableSSL.ToLower());
        }

        public override string GetHtmlInstructions()
        {
            // {0} is the repository name and {1} is the shared help text for the Vault property
            // collector.
            return string.Format(@"<h2>{0} - Vault Repository Created</h2>
                <p>Continua could not import the password field from FinalBuilder Server to Continua. Please update this field to correctly connect to your Vault source.</p>
                {1}
            ",Name, GetPropertyCollectorHelp("Vault"));
        }
    }
}
