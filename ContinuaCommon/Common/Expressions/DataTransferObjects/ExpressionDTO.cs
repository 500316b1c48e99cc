using Continua.DTO;

namespace Continua.Common.Expressions.DataTransferObjects
{
    /// <summary>
    /// A condition "Left Operator Right" over expressions such as $Stage.IsSuccessful$.
    /// </summary>
    public class ExpressionDTO : DataTransferObject
    {
        public string Left { get; set; }
        public Operator Operator { get; set; }
        public string Right { get; set; }
    }
}
