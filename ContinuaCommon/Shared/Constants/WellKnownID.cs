using System;

namespace Continua.Shared.Constants
{
    /// <summary>
    /// Ids the server gives its built-in entities, the same on every installation.
    /// </summary>
    public static class WellKnownID
    {
        public static class Application
        {
            /// <summary>
            /// The securable of the whole application (the server itself), whose access control
            /// list grants server-wide roles.
            /// </summary>
            public static readonly Guid Securable = Guid.Empty;
        }

        public static class Role
        {
            public static readonly Guid SystemAdministrator = new Guid("00000000-0000-0000-0000-000000000101");
        }
    }
}
