namespace Continua.Web.PlugIn
{
    public enum RenderStyle
    {
        Table
    }
}
