using System;
using System.Threading;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.API.EventHandlers.Context
{
    /// <summary>
    /// What the server hands a build event handler while it runs.
    /// </summary>
    public interface IBuildEventHandlerExecutionContext
    {
        IBuildEventBuildManager BuildManager { get; }
        bool IsStopRequested { get; }
        CancellationToken CancellationToken { get; }

        /// <summary>
        /// Writes a message to the build log.
        /// </summary>
        void SendLogMessage(Message message);

        /// <summary>
        /// Sets a build variable; false when the variable does not exist or is an expression
        /// variable. isSecure tells whether it is a password or masked variable.
        /// </summary>
        bool SetBuildVariableValue(string variableName, string value, out bool isSecure);
    }

    public interface IBuildEventHandlerDescriptionContext
    {
        string GetStageName(Guid stageDefinitionId);
    }
}
