/*
 * Carries one build configuration between the services and their callers: its name, owning
 * project, version format, variables, repositories, stages, triggers and the caller's permissions.
 * Each collection starts as an empty list, so a newly built instance has no null collections
 * unless a setter later assigns one.
 */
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

        public ConfigurationDTO(Guid id, string name, IList<PermissionDTO> permissions)
        {
            Id = id;
            Name = name;
            // Copies the given permissions into a new list, so later changes to the caller's list
            // do not reach this object; a null argument gives an empty list instead of throwing.
            Permissions = new List<PermissionDTO>(permissions ?? new PermissionDTO[0]);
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

        /// <summary>
        /// The permissions the caller holds on this configuration.
        /// </summary>
        public List<PermissionDTO> Permissions { get; set; } = new List<PermissionDTO>();
    }
}
