// Stand-in server (see Program.cs): the operations of ICoreService that the parts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using Newtonsoft.Json;

namespace ContinuaServer
{
    public class CoreService
    {
        private const string AdministratorPermission = "Administration.Administrator";
        private readonly ServerState _state;
        private readonly IDictionary<string, object> _services;

        public CoreService(ServerState state, IDictionary<string, object> services)
        {
            _state = state;
            _services = services;
        }

        /// <summary>
        /// One entry per service: its operations, and the size of each list in the server's state
        /// for the core service.
        /// </summary>
        public List<DiagnosticDTO> GetDiagnosticsForAllServices()
        {
            _state.RequireUser();
            return _services.Select(s => new DiagnosticDTO
            {
                Name = s.Key,
                Result = JsonConvert.SerializeObject(new
                {
                    Operations = s.Value.GetType().GetMethods().Count(m => m.DeclaringType == s.Value.GetType()),
                    State = s.Value == this
                        ? typeof(ServerState).GetProperties().Where(p => typeof(ICollection).IsAssignableFrom(p.PropertyType))
                            .ToDictionary(p => p.Name, p => ((ICollection)p.GetValue(_state)).Count)
                        : null
                })
            }).ToList();
        }

        public IEnumerable<VariableDTO> GetApplicationVariables()
        {
            _state.RequireUser();
            return _state.ApplicationVariables;
        }

        /// <summary>
        /// The environment variables the build agents report; they are read-only.
        /// </summary>
        public IEnumerable<VariableDTO> GetEnvironmentVariables()
        {
            _state.RequireUser();
            return _state.EnvironmentVariables;
        }

        public VariableDTO GetApplicationVariable(Guid id)
        {
            _state.RequireUser();
            return Find(id);
        }

        public VariableDTO AddVariable(VariableDTO variable)
        {
            _state.RequirePermission(Guid.Empty, AdministratorPermission);
            CheckName(variable);
            variable.Id = Guid.NewGuid();
            _state.ApplicationVariables.Add(variable);
            return variable;
        }

        public VariableDTO UpdateVariable(VariableDTO variable)
        {
            _state.RequirePermission(Guid.Empty, AdministratorPermission);
            var index = _state.ApplicationVariables.IndexOf(Find(variable.Id));
            CheckName(variable);
            _state.ApplicationVariables[index] = variable;
            return variable;
        }

        public void DeleteVariable(Guid id)
        {
            _state.RequirePermission(Guid.Empty, AdministratorPermission);
            _state.ApplicationVariables.Remove(Find(id));
        }

        public ServerPropertyDTO GetServerPropertyByName(string name, string scope)
        {
            _state.RequireUser();
            return _state.ServerProperties.FirstOrDefault(p => p.Name == name && p.Scope == scope);
        }

        private VariableDTO Find(Guid id)
        {
            return _state.ApplicationVariables.FirstOrDefault(v => v.Id == id)
                ?? throw new InvalidOperationException("The variable does not exist.");
        }

        private void CheckName(VariableDTO variable)
        {
            ServerState.CheckName("variable", variable.Name, _state.ApplicationVariables.Any(v => v.Id != variable.Id && string.Equals(v.Name, variable.Name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
