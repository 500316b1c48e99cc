/*
 * Supports an import run by reporting through a Logger, opening the HtmlWriter's instructions file
 * in the default browser, checking folder arguments and building a NetworkCredential from a
 * username and password. Failures are written to the log and returned as false or null results
 * instead of exceptions.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Net;

namespace Continua.Import
{
	public class ImportHelper
	{
		private readonly Logger _log;
		private readonly HtmlWriter _html;

		public ImportHelper()
		{
			_log = new Logger();
			_html = new HtmlWriter();
		}

		/// <summary>
		/// Either path may be null. With a null or empty logPath, the Logger writes only to the
		/// console.
		/// </summary>
		public ImportHelper(string logPath, string htmlPath = null)
		{
			_log = new Logger(logPath);
			_html = new HtmlWriter(htmlPath);
		}

		/// <summary>
		/// Opens the HTML import instructions in the default browser.
		/// </summary>
		public void DisplayHtmlInstructions()
		{
			try
			{
				// If the registry lookup fails, this returns null. Process.Start then throws, and
				// the catch below logs where the instructions file is.
				var browserPath = GetDefaultBrowser();

				var process = new System.Diagnostics.Process
				{
					StartInfo =
					{
						FileName = browserPath,
						ArgumentList = { string.Format("file:///{0}" , _html.HtmlPath) }
					}
				};
				process.Start();
			}
			catch
			{
				_log.WriteLine("Unable to display import instructions. These instructions contain the steps that need to be completed before Continua can successfully run builds. These instructions can be found in '{0}'", _html.HtmlPath);
			}
		}

		private string GetDefaultBrowser()
		{
			try
			{
				string browser;
				// The HTTP open command is the default value of this key. Quotes are stripped and
				// the text is lowercased so that the .exe search below matches.
				using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("HTTP\\shell\\open\\command", false))
					browser = key.GetValue(null).ToString().ToLower().Replace("\"", "");
				// For example, the command c:\tools\browser.exe -- %1 ends in arguments, so
				// everything after the last .exe is cut off, leaving c:\tools\browser.exe.
				if (!browser.EndsWith("exe"))
				{
					//get rid of everything after the ".exe"
					browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
				}
				return browser;
			}
			catch
			{
				_log.WriteLine("Unable to display import instructions. These instructions contain the steps that need to be completed before Continua can successfully run builds. These instructions can be found in '{0}'", _html.HtmlPath);
			}
			return null;
		}

		public bool ValidateFolder(string folderPath, string folderName = "folder")
		{
			// folderName only names the switch in the messages. For example, "source" produces
			// "/source cannot be blank".
			if (String.IsNullOrEmpty(folderPath))
			{
				_log.WriteLine(@"/{0} cannot be blank. Please specify a value.", folderName);
				return false;
			}

			if (!Directory.Exists(folderPath))
			{
				_log.WriteLine(@"/{0} parameter was given the value '{1}' which could not be found. Please check the folder path.", folderName, folderPath);
				return false;
			}

			return true;
		}

		public bool CreateNetworkCredential(string username, string password, out NetworkCredential cred)
		{
			// Returns true with cred still null when both values are empty. Returns false only
			// when exactly one of the two is given.
			cred = null;
			//Username and password were given. User is trying to connect to Continua's security API.
			if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
			{
				cred = new NetworkCredential(username, password);
			}
			else
			{
				//User specified username but not password.
				if (!String.IsNullOrEmpty(username) && String.IsNullOrEmpty(password))
				{
					_log.WriteLine("No password was provided. Either specify both username and password to connect using Continua CI's security or if you wish to connect to Continua CI using LDAP, do not pass in either username or password.");
					return false;
				}
				else 
				{
					//User specified password but not username
					//If both values are empty, they're trying to connect to Continua's LDAP connection.
					if(String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
					{
						_log.WriteLine("No username was provided. Either specify both username and password to connect using Continua CI's security or if you wish to connect to Continua CI using LDAP, do not pass in either username or password.");
						return false;
					}
				}
			}

			return true;
		}
	}
}
