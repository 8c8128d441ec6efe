namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// The stores and publishers the runtime's handler class (BundledLocalRuntime.QueueAndNotifications) answers its
    /// routes with.
    /// </summary>
    private sealed partial class LocalRouteState
    {
        private readonly string homeDir;
        private readonly BundledLocalDataStore store;
        private readonly CellCoordinationStore coordinationStore;
        private readonly ExecutionEnvironmentStore environmentStore;
        private readonly ControlEventPublisher controlEvents;

        internal LocalRouteState(
            string homeDir,
            BundledLocalDataStore store,
            CellCoordinationStore coordinationStore,
            ExecutionEnvironmentStore environmentStore,
            ControlEventPublisher controlEvents)
        {
            this.homeDir = homeDir;
            this.store = store;
            this.coordinationStore = coordinationStore;
            this.environmentStore = environmentStore;
            this.controlEvents = controlEvents;
        }
    }
}
