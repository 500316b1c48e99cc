/*
 * Carries one stage of a build configuration: its actions, artifact and workspace rules, logging
 * switches and promotion setting.
 */
using System.Collections.Generic;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// A stage of a configuration; its gate conditions decide whether a build is promoted to the
    /// next stage.
    /// </summary>
    public class StageDefinitionDTO : DataTransferObject
    {
        public StageDefinitionDTO()
        {
        }

        /// <summary>
        /// Sets only name, description and actions; StageOrder stays 0, every flag stays false and
        /// GateConditions stays an empty list.
        /// </summary>
        public StageDefinitionDTO(string name, string description, string actions)
        {
            Name = name;
            Description = description;
            Actions = actions;
        }

        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// A plain number; nothing in this class keeps it unique or gapless among a configuration's
        /// stages.
        /// </summary>
        public int StageOrder { get; set; }
        public string Actions { get; set; }
        public string ArtifactRules { get; set; }
        public string WorkspaceRepositoryRules { get; set; }
        public string WorkspaceRules { get; set; }
        public bool AutomaticallyPromote { get; set; }
        public bool Enabled { get; set; }
        public bool LogArtifactFiles { get; set; }
        public bool LogRepositoryFiles { get; set; }
        public bool LogWorkspaceFiles { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new stage has no gate conditions rather than a null list.
        /// </summary>
        public List<ExpressionDTO> GateConditions { get; set; } = new List<ExpressionDTO>();
    }
}
