using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Common.Services.Contracts
{
    /// <summary>
    /// The variables visible from a variable namespace (a project's, for instance).
    /// </summary>
    public interface IVariablesService
    {
        IEnumerable<VariableDTO> GetApplicationVariables(NamedEntityDTO variableNamespace);
        IEnumerable<VariableDTO> GetEnvironmentVariables(NamedEntityDTO variableNamespace);
    }
}
