using System;
using Continua.Common.Services.DataTransferObjects;
using System.Collections.Generic;
using Continua.DTO;
using Continua.Plugins.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// A trigger of a configuration: the trigger plug-in (its name is the trigger type) with its
    /// properties. A deleted trigger stays marked Deleted.
    /// </summary>
    public class TriggerDTO : DataTransferObject
    {
        public TriggerDTO()
        {
        }

        public TriggerDTO(string name, string description, PlugInDTO plugIn)
        {
            Name = name;
            Description = description;
            PlugIn = plugIn;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public bool Deleted { get; set; }
        public PlugInDTO PlugIn { get; set; }
        public DateTime? LastExecuted { get; set; }
        public DateTime? LastModified { get; set; }
        public EntityDTO Configuration { get; set; }
        public SecurableEntityDTO Project { get; set; }
        public BuildPriority Priority { get; set; }

        /// <summary>
        /// Whether the repositories are checked for changes before a triggered build starts.
        /// </summary>
        public bool ForceRepositoryCheck { get; set; }

        /// <summary>
        /// Variable values the builds this trigger starts are given; null when none.
        /// </summary>
        public Dictionary<string, string> OverriddenVariables { get; set; }
    }
}
