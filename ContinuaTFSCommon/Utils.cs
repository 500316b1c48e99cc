using System;

namespace Continua.TFS.Common
{
    public static class Utils
    {
        /// <summary>
        /// Writes one line "Type: message" to standard output for the build server to read.
        /// </summary>
        public static void LogMessage(MessageType type, string format, params object[] args)
        {
            Console.WriteLine("{0}: {1}", type, args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>
        /// Removes the double quotes around a value.
        /// </summary>
        public static string StripQuotes(string value)
        {
            if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\""))
            {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }
    }
}
