using System.Collections.Generic;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// A plug-in the server offers (e.g. the repository type "Git"), with the properties it takes.
    /// </summary>
    public class PlugInDescription
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public List<string> Properties { get; set; } = new List<string>();
    }
}
