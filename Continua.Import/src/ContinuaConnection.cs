/*
 * Connects the importer to the Continua server and decides which identity later service calls run
 * as. Connect opens a membership service client under a fixed system identity and either
 * authenticates the supplied user name and password or, with none supplied, maps the current
 * Windows user to a Continua user when LDAP is enabled. On success it stores the result in
 * Identity, which ContinuaImport passes to every later client, so Connect must succeed before any
 * import step runs.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.Security.Principal;

using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services;
using Continua.Shared.WCF.Client;

namespace Continua.Import
{
    /// <summary>
    /// Identity presented when opening the membership client before any user is known; it always
    /// reports itself as authenticated under the fixed name System.
    /// </summary>
    internal class SystemIdentity : IIdentity
    {
        public string AuthenticationType { get { return "Continua"; } }
        public bool IsAuthenticated { get { return true; } }
        public virtual string Name { get { return "System"; } }
    }

    /// <summary>
    /// Used when authentication succeeds but the server returns no user name.
    /// </summary>
    internal class AnonymousIdentity : SystemIdentity
    {
        public override string Name { get { return "Anonymous"; } }
    }

    public class ContinuaConnection
    {
        private string _authenticatedUserName;
        /// <summary>
        /// Static so the protobuf setup runs once per process, however many connections are
        /// created.
        /// </summary>
        private static bool _inheritanceConfigured;
        private readonly Logger _log;

        public IIdentity Identity { get; set; }
        public NetworkCredential Credentials { get; set; }
        public ServiceEndpointOptions ServiceOption { get; set; }

        public ContinuaConnection(string logPath, NetworkCredential credentials = null)
        {
            Credentials = credentials;
            _log = new Logger(logPath);

            if (!_inheritanceConfigured)
            {
                ProtoConfigure.ConfigureProtoBuf(100);
                _inheritanceConfigured = true;
            }
        }

        public bool Connect()
        {
            var identity = new SystemIdentity();

            using (var membershipService = ServiceClientFactory<IMembershipService>.CreateClient(identity))
            {
                _log.WriteLine("Connecting to Continua CI...");
                if (Credentials != null)
                {
                    AuthenticationResponse authResult;
                    try
                    {
                        // Any exception from this call is reported as failing to reach the server,
                        // kept apart from the bad-login message below, which covers a null or
                        // unsuccessful response.
                        authResult = membershipService.Proxy.Authenticate(Credentials.UserName, Credentials.Password);
                    }
                    catch
                    {
                        _log.WriteLine("Failed to Connect to Continua CI. This import must be run on the same machine as the Continua Server.");
                        return false;
                    }

                    if (authResult != null && authResult.Result == AuthenticationResult.Success)
                    {
                        _authenticatedUserName = authResult.AuthenticatedUserName;
                    }
                    else
                    {
                        _log.WriteLine("Failed to authenticate user. /username and /password parameters should match an administrator's account in Continua CI." +
                                       " If Continua is configured to use LDAP then you do not need to specify a user name or password.");
                        return false;
                    }

                    // A successful response with an empty user name falls back to
                    // AnonymousIdentity instead of a GenericIdentity with no name.
                    if (String.IsNullOrEmpty(_authenticatedUserName))
                    {
                        Identity = new AnonymousIdentity();
                    }
                    else
                    {
                        Identity = new GenericIdentity(_authenticatedUserName);
                    }

                    _log.WriteLine("Connected to Continua CI successfully.");
                    return true;
                }
                // use Windows Identity to authenticate for continua

                var currentIdentity = WindowsIdentity.GetCurrent();

                try
                {
                    // Without credentials only an LDAP-enabled server is accepted: the current
                    // Windows user's SID must match a Continua user, whose name becomes the
                    // identity; otherwise false is returned with instructions to pass /username
                    // and /password.
                    if (membershipService.Proxy.LdapIsEnabled())
                    {
                        var userDTO = membershipService.Proxy.GetUserBySid(currentIdentity.User.Value);

                        if (userDTO != null)
                            Identity = new GenericIdentity(userDTO.UserName);
                        else
                        {
                            _log.WriteLine(
                                "Failed to authenticate LDAP user. The current Windows user is not a Continua administrator." +
                                " If Continua is configured to user Mixed Authentication mode then you can pass a non Active Directory user into Continua using the following format:>" +
                                " <import>.exe /username=<username> /password=<password>");
                            return false;
                        }
                    }
                    else
                    {
                        _log.WriteLine(
                            "Unable to begin FinalBuilder Server Import. Please specify both a username and password using the following format:>" +
                            " <import>.exe /username=<username> /password=<password>");
                        return false;
                    }

                }
                catch
                {
                    // As in the credential path, any exception while querying LDAP or the user is
                    // treated as failing to reach the server.
                    _log.WriteLine("Failed to Connect to Continua CI. This import must be run on the same machine as the Continua Server.");
                    return false;
                }
                _log.WriteLine("Connected to Continua CI successfully.");
                return true;
            }
        }
    }
}
