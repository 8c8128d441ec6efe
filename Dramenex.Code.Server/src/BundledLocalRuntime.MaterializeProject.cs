// Left out of the build (NotYetBuilt): moved unchanged from BundledLocalRuntime.QueueAndNotifications (LocalRouteState).
// It forwards to a static BundledLocalRuntime.MaterializeProjectAsync that stands nowhere; the
// project materialization route (BundledLocalRuntime.ProjectAndSessionRoutes) keeps its inline handler.
namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial class LocalRouteState
    {

        /// <summary>
        /// Forwards to the shared implementation with this route state's stores and home directory.
        /// </summary>
        internal Task<IResult> MaterializeProjectAsync(HttpContext http, DeviceAuthService auth, BackgroundTaskStore backgroundTasks, string projectId, BundledLocalRuntime.MaterializeWorkspaceBody body)
            => BundledLocalRuntime.MaterializeProjectAsync(http, auth, store, coordinationStore, backgroundTasks, environmentStore, homeDir, projectId, body);
    }
}
