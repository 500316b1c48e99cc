using System.Collections.Generic;
using Continua.DTO;

namespace Continua.Plugins.DTO
{
    /// <summary>
    /// A plug-in (repository type, trigger type, ...) chosen by name, with its settings.
    /// </summary>
    public class PlugInDTO : DataTransferObject
    {
        public PlugInDTO()
        {
            Properties = new List<PlugInPropertyDTO>();
        }

        public PlugInDTO(string name, IList<PlugInPropertyDTO> properties)
        {
            Name = name;
            Properties = properties;
        }

        public string Name { get; set; }
        public IList<PlugInPropertyDTO> Properties { get; set; }
    }
}
