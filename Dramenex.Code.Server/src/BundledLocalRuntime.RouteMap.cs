namespace Dramenex.Code.Server;

/// <summary>
/// The cell's own runtime routes, mapped by CellWebHost. The first commit's map stands in
/// BundledLocalRuntime.AccountAndMachineRoutes (MapAccountAndMachineRoutes), .ProjectAndSessionRoutes (MapProjectAndSessionRoutes) and
/// .SessionMessageRoutes (MapSessionMessageRoutes); where one of this version's handler classes holds a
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
        MapSessionMessageRoutes(app, homeDir, store, llmProviders, storageProviders, coordinationStore, environmentStore, controlEvents);
        MapAccountDefaultsAndKvEndpoints(app, store);
        MapAnalyticsReadEndpoints(app, store);
        MapProjectAndSessionRoutes(app, homeDir, store, llmProviders, storageProviders, coordinationStore, environmentStore, controlEvents);
        MapExecutionEnvironmentMemoryRoutes(app, homeDir, store, environmentStore);
        MapProxyRoutes(app, homeDir);
        MapMediaRoutes(app, homeDir);
        MapDaemonCodeSessionRoutes(app, homeDir, store, llmProviders, coordinationStore, controlEvents, environmentStore);
        MapMemoryPackRoutes(app, homeDir, store, llmProviders, coordinationStore, controlEvents, environmentStore);
        MapWorkspaceWorkflowRunRoutes(app, homeDir, store, environmentStore);
        MapScreenRoutes(app, homeDir);
        MapBrowserRoutes(app, homeDir);
        MapNativeAppRoutes(app, homeDir);
    }

    // The first commit calls this map but holds no route of it: it maps nothing.
    private static void MapExecutionEnvironmentMemoryRoutes(WebApplication app, string homeDir, BundledLocalDataStore store, ExecutionEnvironmentStore environmentStore)
    {
    }

    // The first commit calls this map but holds no route of it: it maps nothing.
    private static void MapProxyRoutes(WebApplication app, string homeDir)
    {
    }

    // The first commit calls this map but holds no route of it: it maps nothing.
    private static void MapMediaRoutes(WebApplication app, string homeDir)
    {
    }
}
