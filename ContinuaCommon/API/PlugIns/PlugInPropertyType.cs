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
        NameValue,
        MultipleChoice
    }

    public enum PlugInRuleOperator
    {
        Matches,
        NotEquals,
        Has
    }

    public enum PluginValidationType
    {
        None,
        Required,
        Expression
    }
}
