namespace Continua.Common.Expressions
{
    /// <summary>
    /// The kind of value a variable holds; Expression is the default.
    /// </summary>
    public enum ElementType
    {
        Expression,
        Text,
        Boolean,
        Numeric
    }
}
