/*
 * Whether a regular-expression test passes on a match or on no match.
 */
namespace Continua.Common.Expressions
{
    public enum RegexOperator
    {
        IsMatch,
        IsNotMatch
    }
}
