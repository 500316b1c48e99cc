using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Continua.Plugins.DTO;

namespace Continua.Powershell.Cmdlets
{
    /// <summary>
    /// Base of the Continua cmdlets; CmdletName names the cmdlet in its error messages.
    /// </summary>
    public abstract class ContinuaCmdlet : PSCmdlet
    {
        public abstract string CmdletName { get; }

        /// <summary>
        /// Turns a hashtable given on the command line (@{ Name = 'value' }) into plug-in
        /// properties; a null hashtable gives none.
        /// </summary>
        public static IList<PlugInPropertyDTO> ConvertHashTable(Hashtable table)
        {
            var properties = new List<PlugInPropertyDTO>();
            if (table != null)
            {
                foreach (DictionaryEntry entry in table)
                {
                    properties.Add(new PlugInPropertyDTO(entry.Key.ToString(), entry.Value?.ToString()));
                }
            }
            return properties;
        }
    }
}
