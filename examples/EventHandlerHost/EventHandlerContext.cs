using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;

namespace EventHandlerHost
{
    /// <summary>
    /// Does the build server's part for one build: holds its variables, expands %Name% references
    /// to them, takes the handler's log messages and a stop request.
    /// </summary>
    public class EventHandlerContext : IBuildEventHandlerExecutionContext, IBuildEventHandlerDescriptionContext, IBuildEventBuildManager
    {
        private static readonly Regex VariableReference = new Regex(@"%([A-Za-z_][\w.]*)%");
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public Dictionary<string, BuildVariable> Variables { get; } = new Dictionary<string, BuildVariable>();
        public List<Message> Messages { get; } = new List<Message>();

        public IBuildEventBuildManager BuildManager => this;
        public bool IsStopRequested => _stop.IsCancellationRequested;
        public CancellationToken CancellationToken => _stop.Token;

        public void RequestStop()
        {
            _stop.Cancel();
        }

        public void SendLogMessage(Message message)
        {
            Messages.Add(message);
            Console.WriteLine($"[{message.Status}] {message.Text}");
        }

        public bool SetBuildVariableValue(string variableName, string value, out bool isSecure)
        {
            isSecure = false;
            if (variableName == null || !Variables.TryGetValue(variableName, out var variable))
            {
                return false;
            }
            isSecure = variable.IsSecure;
            variable.Value = value;
            return true;
        }

        public string GetStageName(Guid stageDefinitionId)
        {
            return null;
        }

        public string ExpandQueryExpressionForBuild(int buildId, string expression, bool evaluate)
        {
            return expression == null ? null : VariableReference.Replace(expression, match =>
                Variables.TryGetValue(match.Groups[1].Value, out var variable)
                    ? variable.Value
                    : throw new QueryException($"The variable '{match.Groups[1].Value}' does not exist."));
        }
    }

    public class BuildVariable
    {
        public BuildVariable(string value, bool isSecure)
        {
            Value = value;
            IsSecure = isSecure;
        }

        public string Value { get; set; }
        public bool IsSecure { get; }
    }
}
