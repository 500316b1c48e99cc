/*
 * Argument guard that throws ArgumentNullException, carrying the parameter name, when the value is
 * null.
 */
using System;

namespace Continua.Shared
{
    public static class Ensure
    {
        public static void ArgumentIsNotNull(object value, string paramName)
        {
            if (value == null)
                throw new ArgumentNullException(paramName);
        }
    }
}
