namespace Dramenex.Code.Server;

/// <summary>
/// The state of the handler classes MapAccountAndMachineRoutes (BundledLocalRuntime.AccountAndMachineRoutes) maps its
/// paths to: EndpointRoutes (.EndpointRoutes), LocalRuntimeEndpoints (.LocalRuntimeEndpoints) and BundledLocalClientRouteApplication
/// (.LlmProviders). Each is created once, when the map runs, over the host's directory and stores.
/// </summary>
internal static partial class BundledLocalRuntime
{
    private sealed partial class EndpointRoutes
    {
        public string homeDir = null!;

        public BundledLocalDataStore store = null!;

        public InstalledLlmProviderRegistry llmProviders = null!;

        public InstalledStorageProviderRegistry storageProviders = null!;

        public CellCoordinationStore coordinationStore = null!;

        public ExecutionEnvironmentStore environmentStore = null!;

        public ControlEventPublisher controlEvents = null!;

        public bool nativeLiteRtAvailable;
    }

    private sealed partial class LocalRuntimeEndpoints
    {
        public string homeDir = null!;

        public BundledLocalDataStore store = null!;

        public InstalledStorageProviderRegistry storageProviders = null!;

        public CellCoordinationStore coordinationStore = null!;
    }

    private sealed partial class BundledLocalClientRouteApplication
    {
        public string homeDir = null!;

        public BundledLocalDataStore store = null!;

        public InstalledLlmProviderRegistry llmProviders = null!;

        public CellCoordinationStore coordinationStore = null!;

        public ExecutionEnvironmentStore environmentStore = null!;

        public ControlEventPublisher controlEvents = null!;
    }
}
