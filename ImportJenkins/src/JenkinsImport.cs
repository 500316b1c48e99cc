/*
 * Base for the Jenkins importers: it loads a job's XML file into the inherited XmlDoc, which the
 * importer code then reads.
 */
using System;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using Continua.Import;

namespace ImportJenkins
{
    public abstract class JenkinsImport : ContinuaImport
    {
        public JenkinsImport(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
        {
        }

        /// <summary>
        /// Joins path and file name with exactly one slash: "jobs/A" and "jobs/A/" with config.xml
        /// both give "jobs/A/config.xml". A missing file or parse error is logged and gives false,
        /// and XmlDoc keeps its previous document.
        /// </summary>
        public virtual bool LoadXml(string path, string xml = "config.xml")
        {
            var formatString = path.Last().Equals('/') ? "{0}{1}" : "{0}/{1}";
            var finalPath = string.Format(formatString, path, xml);

            try
            {
                if (File.Exists(finalPath))
                {
                    XmlDoc = new System.Xml.XPath.XPathDocument(finalPath);
                    return true;
                }
                Log.WriteLine("The specified file, '{0}' does not exist.", finalPath);

                return false;
            }
            catch (Exception e)
            {
                Log.WriteLine("The following error occurred accessing {1}: '{0}'", e.Message, finalPath);

                return false;
            }
        }
    }
}
