using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class ConfigurationVariableDTO : DataTransferObject
    {
        public string Name { get; set; }
    }
}
