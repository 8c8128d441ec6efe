/*
 * Maps each agent-session control endpoint onto one shared forwarder, ForwardSessionControlAsync,
 * passing it the incoming HttpContext, the DeviceAuthService and the session id, plus a fixed
 * upstream path and fixed per-route arguments. No handler reads the request itself, so routes
 * differ only in the values they pass. The checkpoint routes and the MCP test route also pass a
 * delegate that takes the context, an account id and a body. The checkpoint delegates capture the
 * class's store field and the route's session id.
 */
using Dramenex.Auth;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial class AgentSessionRouteHandlers
    {
        /// <summary>
        /// Routes like this one pass null for both the category string and the delegate, so the
        /// forwarder gets no category and no delegate.
        /// </summary>
        internal async Task<IResult> SetPermissionModeAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/permission-mode", 10000, false, null, null);

        /// <summary>
        /// RunAsync is the only handler here that passes true for the boolean argument; every other
        /// route passes false.
        /// </summary>
        internal async Task<IResult> RunAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/run", 30000, true, null, null);

        internal async Task<IResult> AnswerPermissionAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/permission/answer", 10000, false, null, null);

        internal async Task<IResult> PendingPermissionAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/permission/pending", 10000, false, null, null);

        /// <summary>
        /// The operation name given to ScopeCheckpointControlBodyAsync matches the last segment of
        /// the upstream path ("list" for /checkpoints/list), and every checkpoint route keeps the
        /// two in step. Passing context.RequestAborted gives the scoping call the cancellation
        /// token of the current request.
        /// </summary>
        internal async Task<IResult> ListCheckpointsAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/checkpoints/list", 10000, false, null,
                (context, accountId, body) => ScopeCheckpointControlBodyAsync(store, accountId, sessionId, "list", body, context.RequestAborted));

        internal async Task<IResult> CheckpointCapabilitiesAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/checkpoints/capabilities", 10000, false, null,
                (context, accountId, body) => ScopeCheckpointControlBodyAsync(store, accountId, sessionId, "capabilities", body, context.RequestAborted));

        /// <summary>
        /// Only these routes pass a category string: the checkpoint save and the three reverts
        /// ("checkpoints"), the environment save and the secret set and delete ("session-env"), and
        /// the MCP test ("mcp"). All other routes pass null, including checkpoint list and
        /// capabilities.
        /// </summary>
        internal async Task<IResult> SaveCheckpointAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/checkpoints/save", 10000, false, "checkpoints",
                (context, accountId, body) => ScopeCheckpointControlBodyAsync(store, accountId, sessionId, "save", body, context.RequestAborted));

        internal async Task<IResult> EnvironmentStatusAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/env/status", 10000, false, null, null);

        /// <summary>
        /// This route shares the "session-env" category with SetSecretAsync and DeleteSecretAsync.
        /// ListSecretsAsync and GetSecretAsync pass null instead.
        /// </summary>
        internal async Task<IResult> SaveEnvironmentAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/env/save-env", 10000, false, "session-env", null);

        internal async Task<IResult> ListSecretsAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/env/list-secrets", 10000, false, null, null);

        internal async Task<IResult> SetSecretAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/env/set-secret", 10000, false, "session-env", null);

        internal async Task<IResult> DeleteSecretAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/env/delete-secret", 10000, false, "session-env", null);

        internal async Task<IResult> GetSecretAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/env/get-secret", 10000, false, null, null);

        internal async Task<IResult> RevertAgentCheckpointAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/checkpoints/revert-agent", 10000, false, "checkpoints",
                (context, accountId, body) => ScopeCheckpointControlBodyAsync(store, accountId, sessionId, "revert-agent", body, context.RequestAborted));

        /// <summary>
        /// The code and combined reverts pass 30000 where the agent-only revert passes 10000. Apart
        /// from the path and the operation name, that number is the only argument that differs
        /// among the three revert handlers.
        /// </summary>
        internal async Task<IResult> RevertCodeCheckpointAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/checkpoints/revert-code", 30000, false, "checkpoints",
                (context, accountId, body) => ScopeCheckpointControlBodyAsync(store, accountId, sessionId, "revert-code", body, context.RequestAborted));

        internal async Task<IResult> RevertCheckpointAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/checkpoints/revert", 30000, false, "checkpoints",
                (context, accountId, body) => ScopeCheckpointControlBodyAsync(store, accountId, sessionId, "revert", body, context.RequestAborted));

        internal async Task<IResult> McpStatusAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/mcp/status", 10000, false, null, null);

        /// <summary>
        /// Unlike the checkpoint routes, this one passes the ScopeMcpTestAsync method group
        /// directly. That method must therefore match the delegate shape of context, account id and
        /// body, with no captured session id or store.
        /// </summary>
        internal async Task<IResult> TestMcpAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/mcp/test", 30000, false, "mcp", ScopeMcpTestAsync);

        /// <summary>
        /// The ci-runs list, get, cancel and retry routes pass 60000, the largest value in this
        /// class; watch passes 30000. None of the ci-runs routes passes a category string or a
        /// delegate.
        /// </summary>
        internal async Task<IResult> ListCiRunsAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/ci-runs/list", 60000, false, null, null);

        internal async Task<IResult> GetCiRunAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/ci-runs/get", 60000, false, null, null);

        internal async Task<IResult> CancelCiRunAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/ci-runs/cancel", 60000, false, null, null);

        internal async Task<IResult> RetryCiRunAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/ci-runs/retry", 60000, false, null, null);

        /// <summary>
        /// The watch route forwards with the same null category and null delegate as the other
        /// ci-runs routes.
        /// </summary>
        internal async Task<IResult> WatchCiRunAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => await ForwardSessionControlAsync(http, auth, sessionId, "/agent-sessions/ci-runs/watch", 30000, false, null, null);
    }
}
