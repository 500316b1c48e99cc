using System;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception as the fault the services raise, keeping its message.
        /// </summary>
        public static FaultException AsFault(this Exception exception)
        {
            return new FaultException<ValidationFault>(new ValidationFault(), new FaultReason(exception.Message));
        }
    }
}
