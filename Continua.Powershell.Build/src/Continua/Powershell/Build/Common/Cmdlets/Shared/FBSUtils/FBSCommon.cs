/*
 * Reads triggers from an XML export in which each trigger element carries an xsi:type attribute,
 * and turns each one into the Continua model. Repository-watching triggers become a PlugInDTO with
 * a plugin name and a property list, and time triggers become a TriggerDTO.
 * GetTriggerAndRepoProperties dispatches on the xsi:type value to one per-repository reader, and
 * each reader copies specific child element values into named plugin properties. Passwords are
 * never read from the XML; every reader that sets a Password property uses the caller's
 * defaultPassword. GetXmlIterator is also used by TriggerHelper.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;

namespace Continua.Powershell.Build.Common.Cmdlets.Shared.FBSUtils
{
    public static class FBSCommon
    {

        /// <summary>
        /// Namespace of the xsi:type attribute that identifies each trigger element's kind.
        /// </summary>
        private const string xsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";


        /// <summary>
        /// Reads the Group and Name children of a project element. Group wins when it is non-empty,
        /// so Group 'Tools' with Name 'Build' yields 'Tools', and Name is used only when Group is
        /// empty. SelectSingleNode returns null for a missing child, so if either element is
        /// absent, .Value throws a NullReferenceException.
        /// </summary>
        public static string GetProjectName(XPathNavigator projectNode)
        {
            string group = projectNode.SelectSingleNode("Group").Value;
            string name = projectNode.SelectSingleNode("Name").Value;
            return string.IsNullOrEmpty(group) ? name : group;
        }

        /// <summary>
        /// Compiles the expression and selects from the document root. The returned iterator sits
        /// before the first match, so callers must call MoveNext before reading Current.
        /// </summary>
        public static XPathNodeIterator GetXmlIterator(XPathDocument doc, string xPath)
        {
            System.Xml.XPath.XPathNavigator nav = doc.CreateNavigator();
            XPathExpression exp = nav.Compile(xPath);
            return nav.Select(exp);
        }

        /// <summary>
        /// Returns object because the results differ by kind: a PlugInDTO for the repository
        /// triggers, a full TriggerDTO from TriggerHelper for TimeTrigger, and null for any
        /// unrecognised or absent xsi:type, which callers must check. The case labels are matched
        /// exactly and with case, so 'gitTrigger' falls to the default.
        /// </summary>
        public static object GetTriggerAndRepoProperties(XPathNavigator curr, string defaultPassword)
        {
            switch (curr.GetAttribute("type", xsiNamespace))
            {
                case "AccurevTrigger":
                    {
                        return new PlugInDTO("Accurev", GetAccurevProperties(curr, defaultPassword));
                    }
                case "BazaarTrigger":
                    {
                        return new PlugInDTO("Bazaar", GetBazaarProperties(curr, defaultPassword));
                    }
                case "FileTrigger":
                    {
                        return new PlugInDTO("File System", GetFileSystemProperties(curr, defaultPassword));
                    }
                case "GitTrigger":
                    {
                        return new PlugInDTO("Git", GetGitProperties(curr, defaultPassword));
                    }
                case "MercurialTrigger":
                    {
                        // Mercurial gets no password argument; its reader sets only SourcePath.
                        return new PlugInDTO("Mercurial", GetMecurialProperties(curr));
                    }
                case "PerforceTrigger":
                    {
                        return new PlugInDTO("Perforce", GetPerforceProperties(curr, defaultPassword));
                    }
                case "SubversionTrigger":
                    {
                        return new PlugInDTO("Subversion", GetSubversionProperties(curr, defaultPassword));
                    }
                case "SurroundTrigger":
                    {
                        return new PlugInDTO("Surround SCM", GetSurroundProperties(curr, defaultPassword));
                    }
                case "VsTsTrigger":
                    {
                        return new PlugInDTO("Team Foundation Server", GetTFSProperties(curr, defaultPassword));
                    }
                case "VaultTrigger":
                    {
                        return new PlugInDTO("Vault", GetVaultProperties(curr, defaultPassword));
                    }
                case "TimeTrigger":
                    {
                        return TriggerHelper.GetTimeTrigger(curr);
                    }
                default:
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// Each reader below maps export element names to plugin property names, and the two often
        /// differ: the Username element, for example, is stored as UserName. As in GetProjectName,
        /// a missing child element throws on .Value.
        /// </summary>
        public static IList<PlugInPropertyDTO> GetAccurevProperties(XPathNavigator curr, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();
            props.Add(new PlugInPropertyDTO("Server", curr.SelectSingleNode("Server").Value));
            props.Add(new PlugInPropertyDTO("UserName", curr.SelectSingleNode("Username").Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            props.Add(new PlugInPropertyDTO("Depot", curr.SelectSingleNode("Depot").Value));
            props.Add(new PlugInPropertyDTO("Stream", curr.SelectSingleNode("Stream").Value));
            return props;
        }

        public static IList<PlugInPropertyDTO> GetBazaarProperties(XPathNavigator curr, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();
            props.Add(new PlugInPropertyDTO("RepositoryURL", curr.SelectSingleNode("Repository").Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            return props;
        }

        public static IList<PlugInPropertyDTO> GetSubversionBranchAwareProperties(XPathNavigator curr)
        {
            return new List<PlugInPropertyDTO>();
        }


        public static IList<PlugInPropertyDTO> GetFileSystemProperties(XPathNavigator curr, string defaultPassword)
        {
            // defaultPassword is not used here, and no Password property is set.
            var props = new List<PlugInPropertyDTO>();
            props.Add(new PlugInPropertyDTO("DirectoryPath", curr.SelectSingleNode("Path").Value));
            // The Recurse element's text is copied as a string, without conversion to a boolean.
            props.Add(new PlugInPropertyDTO("Recursive", curr.SelectSingleNode("Recurse").Value));
            return props;
        }

        public static IList<PlugInPropertyDTO> GetGitProperties(XPathNavigator curr, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();
            // The Git RepositoryURL comes from the LocalRepository element, not from a Repository
            // element as for Bazaar and Mercurial.
            props.Add(new PlugInPropertyDTO("RepositoryURL", curr.SelectSingleNode("LocalRepository").Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            return props;
        }

        public static IList<PlugInPropertyDTO> GetMecurialProperties(XPathNavigator curr)
        {
            var props = new List<PlugInPropertyDTO>();
            props.Add(new PlugInPropertyDTO("SourcePath", curr.SelectSingleNode("Repository").Value));
            return props;
        }

        public static IList<PlugInPropertyDTO> GetPerforceProperties(XPathNavigator curr, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();
            props.Add(new PlugInPropertyDTO("Server", curr.SelectSingleNode("Server").Value));
            props.Add(new PlugInPropertyDTO("UserName", curr.SelectSingleNode("Username").Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            return props;
        }

        public static IList<PlugInPropertyDTO> GetSubversionProperties(XPathNavigator curr, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();
            // Subversion's key is spelled RepositoryUrl, unlike RepositoryURL for Bazaar and Git;
            // each key is passed through exactly as written.
            props.Add(new PlugInPropertyDTO("RepositoryUrl", curr.SelectSingleNode("SvnPath").Value));
            props.Add(new PlugInPropertyDTO("UserName", curr.SelectSingleNode("Username").Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            return props;
        }


        public static IList<PlugInPropertyDTO> GetSurroundProperties(XPathNavigator curr, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();
            props.Add(new PlugInPropertyDTO("Repository", curr.SelectSingleNode("Repository").Value));
            props.Add(new PlugInPropertyDTO("Recursive", curr.SelectSingleNode("Recursive").Value));
            props.Add(new PlugInPropertyDTO("Branch", curr.SelectSingleNode("Branch").Value));
            // Surround renames SurroundServer and SurroundPort to Server and ServerPort. It is
            // also the only reader that uses the key Username rather than UserName.
            props.Add(new PlugInPropertyDTO("Server", curr.SelectSingleNode("SurroundServer").Value));
            props.Add(new PlugInPropertyDTO("ServerPort", curr.SelectSingleNode("SurroundPort").Value));
            props.Add(new PlugInPropertyDTO("Username", curr.SelectSingleNode("Username").Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            return props;
        }

        public static IList<PlugInPropertyDTO> GetTFSProperties(XPathNavigator curr, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();
            // TFS reads ServerName and SourceControlPath and stores them as Server and RepoPath.
            props.Add(new PlugInPropertyDTO("Server", curr.SelectSingleNode("ServerName").Value));
            props.Add(new PlugInPropertyDTO("UserName", curr.SelectSingleNode("Username").Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            props.Add(new PlugInPropertyDTO("RepoPath", curr.SelectSingleNode("SourceControlPath").Value));
            props.Add(new PlugInPropertyDTO("Recursive", curr.SelectSingleNode("Recursive").Value));
            return props;
        }

        public static IList<PlugInPropertyDTO> GetVaultProperties(XPathNavigator curr, string defaultPassword)
        {
            var props = new List<PlugInPropertyDTO>();
            props.Add(new PlugInPropertyDTO("Host", curr.SelectSingleNode("Host").Value));
            // UseSSL is copied as text into EnableSSL; RepositoryPath becomes RepoPath, while
            // Repository keeps its name.
            props.Add(new PlugInPropertyDTO("EnableSSL", curr.SelectSingleNode("UseSSL").Value));
            props.Add(new PlugInPropertyDTO("UserName", curr.SelectSingleNode("Username").Value));
            props.Add(new PlugInPropertyDTO("Password", defaultPassword));
            props.Add(new PlugInPropertyDTO("Repository", curr.SelectSingleNode("Repository").Value));
            props.Add(new PlugInPropertyDTO("RepoPath", curr.SelectSingleNode("RepositoryPath").Value));

            return props;
        }

    }
}
