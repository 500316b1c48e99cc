namespace Continua.Common.Enums
{
    /// <summary>
    /// How the server signs users in: its own forms login, LDAP (Active Directory), or both.
    /// </summary>
    public enum AuthenticationMode
    {
        Forms,
        LDAP,
        Both
    }
}
