/*
 * Connects to a TFS 2012 team project collection, authenticating with basic credentials when asked
 * and otherwise using the base-class connection.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using System;
using Continua.TFS.Common;

namespace Continua.TFS2012
{
    public class TFSClient : TFSClientBase, ITFSClient
    {
        protected override TfsTeamProjectCollection GetTeamProjectCollection(string server, string username, string password, bool useBasicAuth)
        {
            if (useBasicAuth)
            {
                try
                {
                    TfsClientCredentials credentials = new TfsClientCredentials(new BasicAuthCredential(GetCredentials(username, password)));
                    // Turning off interactive prompting makes a rejected credential fail here
                    // instead of showing a login dialog.
                    credentials.AllowInteractive = false;
                    TfsTeamProjectCollection tfsProj = new TfsTeamProjectCollection(new Uri(server), credentials);
                    // Authenticating now surfaces bad credentials inside this try, so they become
                    // a TFSClientException.
                    tfsProj.Authenticate();
                    return tfsProj;
                }
                catch (Exception ex)
                {
                    // Failures from building the URI or authenticating are rewrapped with the
                    // server and original message.
                    throw new TFSClientException( "Failed to authenticate with server {0} : {1}", server, ex.Message);
                }
            }
            else
            {
                return base.GetTeamProjectCollection(server, username, password, useBasicAuth);
            }
        }
    }
}
