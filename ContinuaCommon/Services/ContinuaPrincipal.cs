using System.Security.Principal;

namespace Continua.Services
{
    /// <summary>
    /// The server's own principals: System, which local tools run as before anyone has logged in,
    /// and Anonymous, for calls made without credentials.
    /// </summary>
    public class ContinuaPrincipal : GenericPrincipal
    {
        public static readonly ContinuaPrincipal System = new ContinuaPrincipal("System");
        public static readonly ContinuaPrincipal Anonymous = new ContinuaPrincipal("Anonymous");

        private ContinuaPrincipal(string name)
            : base(new GenericIdentity(name, "Continua"), new string[0])
        {
        }
    }
}
