namespace Dramenex.Code.Server;

internal static class ExecutionSourceAnonymousGatewayEndpoints
{
    // The lease URLs that ExecutionSourceAnonymousGatewayAuthorizer mints (RouteTemplate) are served once
    // ExecutionSourceHttpGateway, the upstream Git transport, is in the build; until then nothing is mapped.
    public static void MapRoutes(WebApplication app) { }
}
