/*
 * Deserializes XML into a list of DataTransferObject and writes each element to the pipeline. The
 * XML can come as a string from the pipeline or from a file. Xml takes precedence over FileName,
 * and when both are empty nothing is written. The serializer's known types are found by reflection
 * over the assembly that defines DataTransferObject, so every concrete DTO type there can appear
 * in the XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Management.Automation;
using Continua.DTO;
using Continua.Shared.Utils;

namespace Continua.Powershell.Cmdlets
{
    [Cmdlet(VerbsData.Import,"FromXml")]
    public class ImportFromXml : Cmdlet
    {
        [Parameter(ValueFromPipeline = true)]
        public string Xml { get; set; }

        [Parameter(Position= 0)]
        public string FileName { get; set; }

        #region Support Methods

        /// <summary>
        /// Collects every non-abstract type in the base type's assembly that can be assigned to
        /// DataTransferObject. This includes the base type itself when it is concrete. The scan
        /// runs again on each ProcessRecord call.
        /// </summary>
        private static Type[] GetKnownDataTransferObjects()
        {
            Type dtoBaseType = typeof(DataTransferObject);
            IEnumerable<Type> dtoTypes = 
                Assembly.GetAssembly(dtoBaseType)
                    .GetTypes()
                    .Where(t => dtoBaseType.IsAssignableFrom(t) && !t.IsAbstract);

            return dtoTypes.ToArray();
        }
        #endregion

        #region Methods

        protected override void ProcessRecord()
        {
            if (!string.IsNullOrEmpty(Xml))
            {
                // Passing true enumerates the list, so each DTO reaches the pipeline as a separate
                // object rather than as one list.
                WriteObject(SerializationUtilities.DeserializeFromXml<List<DataTransferObject>>(Xml, GetKnownDataTransferObjects()), true);
            }
            else if (!string.IsNullOrEmpty(FileName))
            {
                // The file is opened read-only with FileMode.Open, so a missing file throws. The
                // stream is disposed once deserialization has finished.
                using (FileStream fs = Alphaleonis.Win32.Filesystem.File.Open(FileName, FileMode.Open, FileAccess.Read))
                {
                    WriteObject(
                        SerializationUtilities.DeserializeFromXml<List<DataTransferObject>>(fs, GetKnownDataTransferObjects()), true);
                }
            }

        }
        #endregion
    }
}
