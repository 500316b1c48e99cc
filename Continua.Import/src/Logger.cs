/*
 * Writes formatted messages to the console and, once a log path is set, also appends them to that
 * file.
 */
using Alphaleonis.Win32.Filesystem;
using System;

namespace Continua.Import
{
	public class Logger
	{
		string _logPath;

		public Logger(string logPath)
		{
			AddLogPath(logPath);
		}

		public Logger()
		{
			
		}


		public void WriteLine(string format, params Object[] arg)
		{
			if (!String.IsNullOrEmpty(_logPath))
			{
				// The file is reopened in append mode for each message, so lines from earlier
				// calls and runs are kept.
				using (System.IO.StreamWriter sw = new System.IO.StreamWriter(_logPath, true))
				{
					if (sw != null)
					{
						sw.WriteLine(format, arg);
					}
				}
			}
			Console.WriteLine(format, arg);
		}

		public string AddLogPath(string logPath)
		{
			// A null or empty path leaves the current path unchanged. Otherwise the folder is
			// created first, so the append in WriteLine can open the file.
			if (String.IsNullOrEmpty(logPath))
			{
				return _logPath;
			}
			//Make sure our log directory exists.
			var logDirectory = Path.GetDirectoryName(logPath);
			if (!String.IsNullOrEmpty(logDirectory) && !Directory.Exists(logDirectory))
			{
				Directory.CreateDirectory(logDirectory);
			}

			_logPath = logPath;
			return _logPath;
		}
	}
}
