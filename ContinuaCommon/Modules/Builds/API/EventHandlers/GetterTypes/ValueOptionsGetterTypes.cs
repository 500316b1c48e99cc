namespace Continua.Modules.Builds.API.EventHandlers.GetterTypes
{
    /// <summary>
    /// Named by a property attribute so that the plug-in editor lists the build events as options.
    /// </summary>
    public class BuildEventsPropertyValueOptionsGetterType
    {
    }

    /// <summary>
    /// Named by a property attribute so that the plug-in editor lists the configuration's stages,
    /// after the blank "(all stages)" entry.
    /// </summary>
    public class StagePropertyValueOptionsGetterType
    {
    }

    /// <summary>
    /// Named by a property attribute so that the plug-in editor lists the build variables, only
    /// the password or masked ones under the tag filter "Secure".
    /// </summary>
    public class VariableNameValueOptionsGetter
    {
    }
}
