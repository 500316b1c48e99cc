using System;

namespace Continua.Powershell
{
    /// <summary>
    /// A cmdlet's own failure, optionally naming the cmdlet that raised it.
    /// </summary>
    public class ContinuaCmdletException : Exception
    {
        public ContinuaCmdletException(string message)
            : base(message)
        {
        }

        public ContinuaCmdletException(string message, string cmdletName)
            : base(message)
        {
            CmdletName = cmdletName;
        }

        public string CmdletName { get; }
    }
}
