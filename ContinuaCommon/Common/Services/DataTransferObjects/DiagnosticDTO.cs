using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// The diagnostics of one service; Result is JSON text.
    /// </summary>
    public class DiagnosticDTO : DataTransferObject
    {
        public string Name { get; set; }
        public string Result { get; set; }
    }
}
