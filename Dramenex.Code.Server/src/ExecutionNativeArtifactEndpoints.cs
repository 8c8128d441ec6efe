namespace Dramenex.Code.Server;

internal static class ExecutionNativeArtifactEndpoints
{
    // No caller in the program calls a native-artifact route; artifacts are collected through ExecutionNativeArtifactCollector.
    public static void MapRoutes(WebApplication app) { }
}
