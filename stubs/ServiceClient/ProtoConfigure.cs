// Stand-in (see ServiceClientFactory.cs): the JSON transport needs no protobuf set-up, so
// ConfigureProtoBuf has nothing to do; ServiceEndpointOptions names the endpoints a client may use.
namespace Continua.Modules.Builds.Common.Services
{
    public enum ServiceEndpointOptions
    {
        BuildServer,
        BuildRunner
    }

    public static class ProtoConfigure
    {
        public static void ConfigureProtoBuf(int startFieldNumber)
        {
        }
    }
}
