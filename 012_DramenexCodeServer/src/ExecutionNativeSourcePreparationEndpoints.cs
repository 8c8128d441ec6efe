namespace Dramenex.Code.Server;

internal static class ExecutionNativeSourcePreparationEndpoints
{
    // No caller in the program posts to a source-preparation route; preparation goes to the daemon through DaemonControlRouter.
    public static void MapRoutes(WebApplication app) { }
}
