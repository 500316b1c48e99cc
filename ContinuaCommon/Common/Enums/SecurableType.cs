/*
 * Kinds of securable entity; only RepositoryConnector is declared.
 */
namespace Continua.Common.Enums
{
    public enum SecurableType
    {
        RepositoryConnector
    }
}
