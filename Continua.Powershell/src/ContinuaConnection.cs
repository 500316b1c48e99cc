/*
 * Opens client proxies to remote service contracts and passes them to a caller-supplied action,
 * signing in first when credentials are present. Each Connect overload runs the same steps. If
 * needed, it authenticates through the membership service. It then builds an identity from the
 * cached user name, or falls back to anonymous. It creates one buffered client per requested
 * contract, invokes the action, and disposes the clients. The authenticated user name is the only
 * state shared across calls, so sign-in happens once per instance.
 */
using System;
using System.Net;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;

using Continua.Common.Enums;
using Continua.Common.Membership;
using Continua.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services;
using Continua.Shared.WCF.Client;

namespace Continua.Powershell
{
    public class ContinuaConnection
    {
        /// <summary>
        /// Empty until a sign-in succeeds; once set, later Connect calls skip authentication and
        /// reuse this name for their identity.
        /// </summary>
        private string _authenticatedUserName;

        public ContinuaConnection(string hostName, int port, NetworkCredential credentials, bool useProtoBuf)
        {
            HostName = hostName;
            Port = port;
            Credentials = credentials;
            // True selects BuildServer and false selects BuildRunner.
            ServiceOption = useProtoBuf ? ServiceEndpointOptions.BuildServer : ServiceEndpointOptions.BuildRunner;
        }

        public string HostName { get; set; }
        public int Port { get; set; }
        public NetworkCredential Credentials { get; set; }
        public ServiceEndpointOptions ServiceOption { get; set; }

        /// <summary>
        /// The proxy is only valid inside the action, because the client is disposed as soon as the
        /// action returns or throws.
        /// </summary>
        public void Connect<TContract>(Action<TContract> action) where TContract : class
        {
            // With null Credentials nothing is attempted and calls proceed anonymously. If a
            // successful sign-in returned an empty name, this check would trigger a fresh sign-in
            // on every call.
            if (Credentials != null && string.IsNullOrEmpty(_authenticatedUserName))
            {
                // The sign-in itself runs under the System identity, since no user identity exists
                // yet.
                using (var svcClient = ServiceClientFactory<IMembershipService>.CreateClient(Services.ContinuaPrincipal.System.Identity, HostName, transferMode: TransferMode.Buffered))
                {
                    var authenticationResult = svcClient.Proxy.Authenticate(Credentials.UserName, Credentials.Password);
                    // Any result other than Success throws and leaves the cached name empty, so
                    // the next Connect call tries again with the same Credentials.
                    if (authenticationResult.Result == AuthenticationResult.Success)
                    {
                        _authenticatedUserName = authenticationResult.AuthenticatedUserName;
                    }
                    else
                    {
                        throw new SecurityException("Failed to authenticate user.");
                    }
                }
            }

            // The identity is rebuilt from the cached name on every call; no principal object is
            // kept between calls.
            IIdentity identity;
            if (!string.IsNullOrEmpty(_authenticatedUserName))
                identity = new GenericIdentity(_authenticatedUserName);
            else
                identity = Services.ContinuaPrincipal.Anonymous.Identity;

            // The client is created against HostName only.
            using (var svcClient = ServiceClientFactory<TContract>.CreateClient(identity, HostName, transferMode: TransferMode.Buffered))
            {
                action(svcClient.Proxy);
            }
        }

        /// <summary>
        /// This overload repeats the single-contract sign-in and identity steps, then opens two
        /// clients that share one identity.
        /// </summary>
        public void Connect<TContract1, TContract2>(Action<TContract1, TContract2> action)
            where TContract1 : class
            where TContract2 : class
        {
            if (Credentials != null && string.IsNullOrEmpty(_authenticatedUserName))
            {
                using (var svcClient = ServiceClientFactory<IMembershipService>.CreateClient(Services.ContinuaPrincipal.System.Identity, HostName, transferMode: TransferMode.Buffered))
                {
                    var authenticationResult = svcClient.Proxy.Authenticate(Credentials.UserName, Credentials.Password);
                    if (authenticationResult.Result == AuthenticationResult.Success)
                    {
                        _authenticatedUserName = authenticationResult.AuthenticatedUserName;
                    }
                    else
                    {
                        throw new SecurityException("Failed to authenticate user.");
                    }
                }
            }

            IIdentity identity;
            if (!string.IsNullOrEmpty(_authenticatedUserName))
                identity = new GenericIdentity(_authenticatedUserName);
            else
                identity = Services.ContinuaPrincipal.Anonymous.Identity;

            // Stacked usings dispose in reverse order, second client first. If creating the second
            // client throws, the first is still disposed.
            using (var svcClient = ServiceClientFactory<TContract1>.CreateClient(identity, HostName, transferMode: TransferMode.Buffered))
            using (var svcClient2 = ServiceClientFactory<TContract2>.CreateClient(identity, HostName, transferMode: TransferMode.Buffered))
            {
                action(svcClient.Proxy, svcClient2.Proxy);
            }
        }

        /// <summary>
        /// This overload follows the same flow with three clients under one identity. The action
        /// receives the proxies in the order of the type parameters.
        /// </summary>
        public void Connect<TContract1, TContract2, TContract3>(Action<TContract1, TContract2, TContract3> action)
            where TContract1 : class
            where TContract2 : class
            where TContract3 : class
        {
            if (Credentials != null && string.IsNullOrEmpty(_authenticatedUserName))
            {
                using (var svcClient = ServiceClientFactory<IMembershipService>.CreateClient(Services.ContinuaPrincipal.System.Identity, HostName, transferMode: TransferMode.Buffered))
                {
                    var authenticationResult = svcClient.Proxy.Authenticate(Credentials.UserName, Credentials.Password);
                    if (authenticationResult.Result == AuthenticationResult.Success)
                    {
                        _authenticatedUserName = authenticationResult.AuthenticatedUserName;
                    }
                    else
                    {
                        throw new SecurityException("Failed to authenticate user.");
                    }
                }
            }

            IIdentity identity;
            if (!string.IsNullOrEmpty(_authenticatedUserName))
                identity = new GenericIdentity(_authenticatedUserName);
            else
                identity = Services.ContinuaPrincipal.Anonymous.Identity;

            using (var svcClient1 = ServiceClientFactory<TContract1>.CreateClient(identity, HostName, transferMode: TransferMode.Buffered))
            using (var svcClient2 = ServiceClientFactory<TContract2>.CreateClient(identity, HostName, transferMode: TransferMode.Buffered))
            using (var svcClient3 = ServiceClientFactory<TContract3>.CreateClient(identity, HostName, transferMode: TransferMode.Buffered))
            {
                action(svcClient1.Proxy, svcClient2.Proxy, svcClient3.Proxy);
            }
        }

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used. The
        /// protobuf configuration is therefore in place before any Connect call builds a client.
        /// </summary>
        static ContinuaConnection()
        {
            ProtoConfigure.ConfigureProtoBuf(100);
        }
    }
}
