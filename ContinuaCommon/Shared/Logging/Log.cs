using System.Diagnostics;

namespace Continua.Shared.Logging
{
    /// <summary>
    /// The product's diagnostic log, written through System.Diagnostics.Trace listeners.
    /// </summary>
    public static class Log
    {
        public static Logger Write { get; } = new Logger();
    }

    public class Logger
    {
        public void Debug(string category, string message)
        {
            Trace.WriteLine(message, category);
        }
    }
}
