// Does the build server's part for the build event handler plug-ins (the server is not rebuilt):
// creates the handler, sets its properties, validates it and runs it for OnBuildCreated.
// Start: dotnet EventHandlerHost.dll <handler type> [Property=value ...]
//        [--variable Name=value ...] [--secure-variable Name=value ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.Arguments;
using Continua.Modules.Builds.EventHandlers.PlugIns;
using Continua.Shared.Exceptions;

namespace EventHandlerHost
{
    public static class Program
    {
        public const int BuildId = 1;

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: EventHandlerHost <handler type> [Property=value ...] [--variable Name=value ...] [--secure-variable Name=value ...]");
                return 2;
            }
            var context = new EventHandlerContext();
            var properties = new List<string>();
            for (var i = 1; i < args.Length; i++)
            {
                if ((args[i] == "--variable" || args[i] == "--secure-variable") && i + 1 < args.Length)
                {
                    var (name, value) = Split(args[i + 1]);
                    context.Variables[name] = new BuildVariable(value, args[i] == "--secure-variable");
                    i++;
                }
                else
                {
                    properties.Add(args[i]);
                }
            }
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                context.RequestStop();
            };

            try
            {
                var result = Run(CreateHandler(args[0], properties), context);
                return result == Result.Successful ? 0 : 1;
            }
            catch (ValidationException e)
            {
                Console.WriteLine($"Validation failed: {e.Message}");
                return 2;
            }
        }

        /// <summary>
        /// Creates the handler by its type name and sets each Name=value: a protected property
        /// through SetProtectedPropertyValue, any other one converted to the property's type.
        /// </summary>
        public static SelectableBuildEventHandlerPlugIn CreateHandler(string typeName, IEnumerable<string> properties)
        {
            var type = typeof(GetHashiCorpVaultSecretBuildEventHandlerPlugIn).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == typeName || t.FullName == typeName)
                ?? throw new ArgumentException($"No build event handler named '{typeName}'.");
            var handler = (SelectableBuildEventHandlerPlugIn)Activator.CreateInstance(type);
            foreach (var (name, value) in properties.Select(Split))
            {
                if (handler.SetProtectedPropertyValue(name, value))
                {
                    continue;
                }
                var property = type.GetProperty(name) ?? throw new ArgumentException($"{type.Name} has no property '{name}'.");
                var propertyType = property.PropertyType;
                property.SetValue(handler, propertyType.IsEnum ? Enum.Parse(propertyType, value, true)
                    : propertyType == typeof(Guid) ? Guid.Parse(value)
                    : Convert.ChangeType(value, propertyType, CultureInfo.InvariantCulture));
            }
            return handler;
        }

        /// <summary>
        /// Prints the handler's descriptions, validates it (ValidationException propagates) and
        /// executes it for a created build, then prints the result and the build variables.
        /// </summary>
        public static Result Run(SelectableBuildEventHandlerPlugIn handler, EventHandlerContext context)
        {
            Console.WriteLine(handler.GetDescription(context));
            Console.WriteLine(handler.GetBuildEventDescription(context));
            Console.WriteLine(handler.GetBuildStatusDescription(context));
            handler.Validate(context);
            var result = handler.Execute(context, BuildEventType.OnBuildCreated, new BuildCreatedEventArgs(BuildId));
            Console.WriteLine($"Result: {result}");
            foreach (var variable in context.Variables)
            {
                Console.WriteLine($"Variable {variable.Key} = {variable.Value.Value}");
            }
            return result;
        }

        private static (string, string) Split(string assignment)
        {
            var index = assignment.IndexOf('=');
            return index < 0 ? (assignment, string.Empty) : (assignment.Substring(0, index), assignment.Substring(index + 1));
        }
    }
}
