/*
 * Comparison operator of an ExpressionDTO condition; only Equal is declared.
 */
namespace Continua.Common.Expressions
{
    public enum Operator
    {
        Equal
    }
}
