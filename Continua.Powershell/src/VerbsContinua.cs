/*
 * Holds string constants for custom cmdlet verbs, used for naming cmdlets alongside the built-in
 * PowerShell verb classes.
 */
using System.Diagnostics.CodeAnalysis;

namespace Continua.Powershell
{
    [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
    public class VerbsContinua
    {
        #region Constants

        public const string Authorize = "Authorize";
        public const string Deauthorize = "Deauthorize";
        public const string Queue = "Queue";

        #endregion
    }
}
