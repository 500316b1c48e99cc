/*
 * Ways to authenticate to AWS; the implicit values run from 0 to 2.
 */
namespace Continua.Modules.Builds.EventHandlers.AwsSecretsManager
{
    public enum AwsAuthenticationType
    {
        AccessKey,
        Profile,
        DefaultCredentials
    }
}
