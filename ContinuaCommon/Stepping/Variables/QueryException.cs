using System;

namespace Continua.Stepping.Variables
{
    /// <summary>
    /// A variable reference or expression that cannot be expanded.
    /// </summary>
    public class QueryException : Exception
    {
        public QueryException(string message)
            : base(message)
        {
        }
    }
}
