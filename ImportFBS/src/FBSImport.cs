/*
 * Abstract base for importers that each read one XML file from a given data folder into the
 * inherited XmlDoc. Import checks that the folder exists, joins it with importFile, and parses the
 * file, logging and returning false on any failure. importFile is not assigned here, so the path
 * depends on what a derived class stores in it.
 */
using System;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using System.Xml.XPath;
using Continua.Common.Services;
using Continua.Import;

namespace ImportFBS
{
    public abstract class FBSImport : ContinuaImport
    {
        #region Declarations

        protected const string XSINAMESPACE = "http://www.w3.org/2001/XMLSchema-instance";
        protected string importFile;

        #endregion

        #region Constructors

        public FBSImport(ContinuaConnection conn, string logPath, string htmlPath) : base(conn, logPath, htmlPath)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true only when the folder and file both exist and the file parses; every failure
        /// is logged rather than thrown.
        /// </summary>
        public virtual bool Import(string fbsProjectFolder)
        {
            if (Directory.Exists(fbsProjectFolder))
            {
                // Adds a '/' only when the folder does not already end with one, so 'C:/data' and
                // 'C:/data/' both give 'C:/data/' followed by importFile.
                var format = fbsProjectFolder.Last().Equals('/') ? "{0}{1}" : "{0}/{1}";
                var path = string.Format(format, fbsProjectFolder, importFile);

                try
                {
                    // XPathDocument parses the whole file here, so malformed XML throws and is
                    // handled by the catch below.
                    if (File.Exists(path)) XmlDoc = new XPathDocument(path);
                    else
                    {
                        Log.WriteLine("The specified file, '{0}' does not exist.", path);
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    // The placeholders are out of order on purpose: {1} is the path and {0} is the
                    // exception message.
                    Log.WriteLine("The following error occurred accessing {1}: '{0}'", exception.Message, path);
                    return false;
                }
            }
            else
            {
                Log.WriteLine("'{0}' is not a valid directory.", fbsProjectFolder);
                return false;
            }

            return true;
        }

        #endregion
    }
}
