/*
 * Server-level contract covering diagnostics for every service, the server-wide application and
 * environment variables, and named server properties.
 */
using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Common.Services.Contracts
{
    /// <summary>
    /// The server itself: diagnostics, server properties and the server-wide variables.
    /// </summary>
    public interface ICoreService
    {
        /// <summary>
        /// Each DiagnosticDTO covers one service and carries its Result as JSON text.
        /// </summary>
        List<DiagnosticDTO> GetDiagnosticsForAllServices();

        IEnumerable<VariableDTO> GetApplicationVariables();
        IEnumerable<VariableDTO> GetEnvironmentVariables();
        VariableDTO GetApplicationVariable(Guid id);
        VariableDTO AddVariable(VariableDTO variable);
        VariableDTO UpdateVariable(VariableDTO variable);
        void DeleteVariable(Guid id);

        /// <summary>
        /// The lookup takes a scope besides the name, and ServerPropertyDTO carries both with the
        /// Value.
        /// </summary>
        ServerPropertyDTO GetServerPropertyByName(string name, string scope);
    }
}
