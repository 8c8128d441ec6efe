namespace Dramenex.Code.Server;

/// <summary>
/// The cell's own runtime routes, mapped by CellWebHost. The first commit's map stands in
/// BundledLocalRuntime.2 (MapAccountAndMachineRoutes), .2.Projects (MapProjectAndSessionRoutes) and
/// .2.Messages (MapSessionMessageRoutes); where one of this version's handler classes holds a
/// route's handler, the path goes to it.
/// </summary>
internal static partial class BundledLocalRuntime
{
    internal static void MapRoutes(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        InstalledStorageProviderRegistry storageProviders,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore,
        ControlEventPublisher controlEvents)
    {
        UseDeviceAuthExceptionResults(app);
        RouteHomeDir = homeDir;
        MapAccountAndMachineRoutes(app, homeDir, store, llmProviders, storageProviders, coordinationStore, environmentStore, controlEvents);
        app.MapPost("/v1/devices/self/heartbeat", HandleDeviceHeartbeat);
        // Started by the code agent's child-session client (and, in process, the Workbench queue).
        app.MapPost("/v1/agent-sessions", (HttpContext http, StartCodeSessionBody body) => StartCodeSessionAsync(http, body));
        MapAccountDefaultsAndKvEndpoints(app, store);
        MapAnalyticsReadEndpoints(app, store);
    }
}
