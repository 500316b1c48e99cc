/*
 * Enums for HTTP request settings: authentication style, request method, success status codes and
 * where authentication parameters are placed.
 */
namespace Continua.Modules.Builds.EventHandlers.HttpRequest
{
    /// <summary>
    /// None comes last with value 4, so the default value 0 is Basic.
    /// </summary>
    public enum HttpAuthenticationType
    {
        Basic,
        Ntlm,
        AccessTokenAsParameter,
        CredentialsAsParameters,
        None
    }
    
    /// <summary>
    /// PATCH is set to 6, so the values are GET 0, POST 1, PUT 2, DELETE 3 and PATCH 6; 4 and 5 are
    /// unused.
    /// </summary>
    public enum SupportedHttpMethods
    {
        [System.ComponentModel.Description("GET")]
        GET,
        [System.ComponentModel.Description("POST")]
        POST,
        [System.ComponentModel.Description("PUT")]
        PUT,
        [System.ComponentModel.Description("DELETE")]
        DELETE,
        [System.ComponentModel.Description("PATCH")]
        PATCH = 6
    }

    /// <summary>
    /// Values equal the HTTP codes: SwitchingProtocols follows Continue as 101, and Created through
    /// PartialContent follow OK, so Accepted is 202.
    /// </summary>
    public enum SuccessHttpStatusCode
    {
        [System.ComponentModel.Description("100: Continue")]
        Continue = 100,
        [System.ComponentModel.Description("101: Switching Protocols")]
        SwitchingProtocols,
        [System.ComponentModel.Description("200: OK")]
        OK = 200,
        [System.ComponentModel.Description("201: Created")]
        Created,
        [System.ComponentModel.Description("202: Accepted")]
        Accepted,
        [System.ComponentModel.Description("203: Non Authoritative Information")]
        NonAuthoritativeInformation,
        [System.ComponentModel.Description("204: No Content")]
        NoContent,
        [System.ComponentModel.Description("205: Reset Content")]
        ResetContent,
        [System.ComponentModel.Description("206: Partial Content")]
        PartialContent
    }
    
    public enum AuthenticationParameterTypes
    {
        Cookie,
        Form,
        Header,
        QueryString,
    }
}
