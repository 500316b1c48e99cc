using Continua.DTO;

namespace Continua.Plugins.DTO
{
    /// <summary>
    /// One named setting of a plug-in (repository, trigger, ...), held as text.
    /// </summary>
    public class PlugInPropertyDTO : DataTransferObject
    {
        public PlugInPropertyDTO()
        {
        }

        public PlugInPropertyDTO(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
