using System;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// Base of the build event handlers whose event, stage and build status the user selects. The
    /// server sets the properties, stores protected ones through SetProtectedPropertyValue, calls
    /// Validate when the handler is saved and Execute when the selected event happens.
    /// </summary>
    [Serializable]
    public abstract class SelectableBuildEventHandlerPlugIn
    {
        public abstract BuildEventType BuildEvent { get; set; }
        public abstract Guid StageDefinitionId { get; set; }
        public abstract BuildEventStatusType BuildStatus { get; set; }
        public abstract bool FailBuildOnError { get; set; }
        public abstract bool LogBuildMessages { get; set; }
        public abstract bool WaitForResult { get; set; }

        /// <summary>
        /// Hands back the stored (encrypted) value of a protected property; false for a property
        /// that is not protected.
        /// </summary>
        public virtual bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            value = null;
            return false;
        }

        /// <summary>
        /// Stores a protected property from its plain value; false for a property that is not
        /// protected, which the caller then sets as it stands.
        /// </summary>
        public virtual bool SetProtectedPropertyValue(string propertyName, string value)
        {
            return false;
        }

        public abstract string GetDescription(IBuildEventHandlerDescriptionContext context);
        public abstract string GetBuildEventDescription(IBuildEventHandlerDescriptionContext context);
        public abstract string GetBuildStatusDescription(IBuildEventHandlerDescriptionContext context);

        /// <summary>
        /// Throws ValidationException for a setting that cannot work.
        /// </summary>
        public abstract void Validate(IBuildEventHandlerExecutionContext context);

        public abstract Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs);
    }
}
