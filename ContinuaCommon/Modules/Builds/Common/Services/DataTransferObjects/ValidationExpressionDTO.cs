using Continua.Common.Expressions;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// A rule on a variable's value: it must (IsMatch) or must not (IsNotMatch) match Expression.
    /// </summary>
    public class ValidationExpressionDTO : DataTransferObject
    {
        public string Expression { get; set; }
        public RegexOperator Operator { get; set; }
        public string Message { get; set; }
    }
}
