namespace Continua.Common.Services.Faults
{
    /// <summary>
    /// The detail of a fault raised for invalid input.
    /// </summary>
    public class ValidationFault
    {
    }
}
