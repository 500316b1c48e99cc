using System;
using System.Collections.Generic;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class ConfigurationDTO : DataTransferObject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<ConfigurationVariableDTO> Variables { get; set; } = new List<ConfigurationVariableDTO>();
    }
}
