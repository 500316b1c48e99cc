using System;

namespace Continua.Shared.Exceptions
{
    /// <summary>
    /// Input that breaks a rule; its message is meant for the user.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}
