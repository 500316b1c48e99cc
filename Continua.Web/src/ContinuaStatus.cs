/*
 * Bundles a server state with an optional exception, both fixed at construction, plus a message
 * callers may set later.
 */
using System;
using System.Web;

namespace Continua.Web
{
    public class ContinuaStatus
    {
        /// <summary>
        /// Delegates with null, so Exception stays null.
        /// </summary>
        public ContinuaStatus(ServerStatus state) : this(state, null) { }

        public ContinuaStatus(ServerStatus state, Exception exception)
        {
            State = state;
            Exception = exception;
        }

        public Exception Exception { get; private set; }

        public ServerStatus State { get; private set; }

        public String Message { get; set; }
    }
}
