/*
 * Priority a build runs with; only Normal is declared.
 */
namespace Continua.Modules.Builds.Common
{
    public enum BuildPriority
    {
        Normal
    }
}
