// Stand-in for the Microsoft.TeamFoundation.Client members the TFS clients call (no package serves
// the TFS client object model), and for the TFS server behind them: the server URL is a file: URI
// of a history folder (layout in VersionControl.cs). Explicit credentials, basic or not, must match
// a line "name:password" of users.txt in that folder; without credentials the caller is let in as
// the account that runs the program.
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Microsoft.TeamFoundation.Client
{
    public abstract class IssuedCredential
    {
    }

    public class BasicAuthCredential : IssuedCredential
    {
        public BasicAuthCredential(ICredentials credentials)
        {
            Credentials = credentials;
        }

        internal ICredentials Credentials { get; }
    }

    public class TfsClientCredentials
    {
        public TfsClientCredentials(IssuedCredential credential)
        {
            Credential = credential;
        }

        public bool AllowInteractive { get; set; } = true;

        internal IssuedCredential Credential { get; }
    }

    public class TfsTeamProjectCollection
    {
        private readonly ICredentials _credentials;
        private bool _authenticated;

        public TfsTeamProjectCollection(Uri uri)
        {
            Uri = uri;
        }

        public TfsTeamProjectCollection(Uri uri, ICredentials credentials) : this(uri)
        {
            _credentials = credentials;
        }

        public TfsTeamProjectCollection(Uri uri, TfsClientCredentials credentials) : this(uri)
        {
            _credentials = (credentials.Credential as BasicAuthCredential)?.Credentials;
        }

        public Uri Uri { get; }

        internal string HistoryFolder => Uri.LocalPath;

        public void Authenticate()
        {
            if (!Uri.IsFile || !Directory.Exists(HistoryFolder))
                throw new WebException(string.Format("Team Foundation services are not available from server {0}.", Uri));

            var credential = _credentials?.GetCredential(Uri, "Basic");
            if (credential != null)
            {
                var users = Path.Combine(HistoryFolder, "users.txt");
                var lines = File.Exists(users) ? File.ReadAllLines(users) : new string[0];
                if (!lines.Contains(credential.UserName + ":" + credential.Password))
                    throw new UnauthorizedAccessException(string.Format("You are not authorized to access {0}.", Uri));
            }
            _authenticated = true;
        }

        public T GetService<T>()
        {
            if (!_authenticated)
                Authenticate();
            return (T)(object)new VersionControl.Client.VersionControlServer(HistoryFolder);
        }
    }
}
