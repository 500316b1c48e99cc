// Stand-in server (see Program.cs): the operations of IVariablesService that the parts call.
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;

namespace ContinuaServer
{
    public class VariablesService
    {
        private readonly ServerState _state;

        public VariablesService(ServerState state)
        {
            _state = state;
        }

        /// <summary>
        /// The server's application variables, which every variable namespace sees.
        /// </summary>
        public IEnumerable<VariableDTO> GetApplicationVariables(NamedEntityDTO variableNamespace)
        {
            _state.RequireUser();
            return _state.ApplicationVariables;
        }

        public IEnumerable<VariableDTO> GetEnvironmentVariables(NamedEntityDTO variableNamespace)
        {
            _state.RequireUser();
            return _state.EnvironmentVariables;
        }
    }
}
