using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class ConfigurationVariableDTO : DataTransferObject
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
        public ElementType ElementType { get; set; }

        /// <summary>
        /// How the variable is prompted for when a build is started; OptionListLabels holds the
        /// choices of a list prompt.
        /// </summary>
        public PlugInPropertyType PromptType { get; set; }
        public string[] OptionListLabels { get; set; }
        public List<ValidationExpressionDTO> ValidationExpressions { get; set; } = new List<ValidationExpressionDTO>();
    }
}
