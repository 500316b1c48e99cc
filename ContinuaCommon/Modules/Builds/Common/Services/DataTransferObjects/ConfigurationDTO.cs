using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class ConfigurationDTO : DataTransferObject
    {
        public ConfigurationDTO()
        {
        }

        public ConfigurationDTO(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public SecurableEntityDTO Project { get; set; }
        public string VersionFormat { get; set; }
        public bool? Enabled { get; set; }
        public List<ConfigurationVariableDTO> Variables { get; set; } = new List<ConfigurationVariableDTO>();
        public IList<EntityDTO> Repositories { get; set; } = new List<EntityDTO>();
        public IList<StageDefinitionDTO> Stages { get; set; } = new List<StageDefinitionDTO>();
        public IList<TriggerDTO> Triggers { get; set; } = new List<TriggerDTO>();
    }
}
