namespace Continua.Web
{
    /// <summary>
    /// Base of the server administration pages.
    /// </summary>
    public abstract class AdministrationController : ContinuaController
    {
    }
}
