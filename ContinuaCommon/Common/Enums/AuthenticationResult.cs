namespace Continua.Common.Enums
{
    /// <summary>
    /// Outcome of IMembershipService.Authenticate.
    /// </summary>
    public enum AuthenticationResult
    {
        Success,
        InvalidCredentials
    }
}
