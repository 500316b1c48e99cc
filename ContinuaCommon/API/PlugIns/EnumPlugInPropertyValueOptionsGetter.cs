namespace Continua.API.PlugIns
{
    /// <summary>
    /// Named by a property attribute so that the plug-in editor lists the members of the property's
    /// enum type as its options.
    /// </summary>
    public class EnumPlugInPropertyValueOptionsGetter
    {
    }
}
