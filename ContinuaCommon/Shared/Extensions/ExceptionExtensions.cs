using System;

namespace Continua.Shared.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception's type, message and stack trace with those of its inner exceptions.
        /// </summary>
        public static string ToDetailedString(this Exception exception)
        {
            return exception.ToString();
        }
    }
}
