namespace Continua.API.PlugIns
{
    /// <summary>
    /// How a plug-in property or a prompted variable is edited.
    /// </summary>
    public enum PlugInPropertyType
    {
        Text,
        Password,
        Memo,
        Boolean,
        OptionList,
        MultipleChoice
    }
}
