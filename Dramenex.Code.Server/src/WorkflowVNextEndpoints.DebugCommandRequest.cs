using Dramenex.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
namespace Dramenex.Code.Server;
internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// A debugger command on a run (attach, step, resume, breakpoints, cancel-debug, ...), as
    /// DebugCommandRequest (moved unchanged out of .LambdaScopes.OtherVersion) answers it.
    /// </summary>
    public static Task<IResult> ExecuteRunDebugCommandAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken) =>
        WriteAsync(http, () => new DebugCommandRequest { http = http, auth = auth, store = store, runId = runId, cancellationToken = cancellationToken }.ExecuteAsync());

    private sealed class DebugCommandRequest
    {
        public HttpContext http;
        public DeviceAuthService auth;
        public CancellationToken cancellationToken;
        public WorkflowVNextStore store;
        public string runId;
        internal async Task<IResult> ExecuteAsync()
        {
            var authResult = Authenticate(http, auth);
            if (authResult.Item1 != null) { return authResult.Item1; }
            var authenticatedClaims = authResult.Item2;
            var inspectBody = await ReadStrictObjectAsync(http, cancellationToken);
            // "kind" is preferred over "command". When both are absent the kind is empty and falls
            // through to the manage check.
            var inspectKind = (ReadDebugString(inspectBody, "kind") ?? ReadDebugString(inspectBody, "command") ?? "");
            var draftInspect = inspectKind == "inspect" || inspectKind == "subscribe";
            var draftInteractive = inspectKind == "enable-production-interactive";
            var runRead = await store.GetRunAsync(authenticatedClaims.AccountId, runId, cancellationToken);
            var inspectRun = runRead;
            if (inspectRun == null) { return NotFound(); }
            WorkflowVNextExecutionSource? source = inspectRun.ExecutionSourceKind == "draft-snapshot" ? await store.GetExecutionSourceAsync(authenticatedClaims.AccountId, runId, cancellationToken) : null;
            WorkflowVNextInstanceRecord? debugInstance = inspectRun.InstanceId == null ? null : await store.GetInstanceAsync(authenticatedClaims.AccountId, inspectRun.InstanceId, cancellationToken);
            // A run with neither a draft source nor an instance has no owner to authorize against,
            // so it is reported as not found.
            if (source == null && debugInstance == null) { return NotFound(); }
            // Draft-snapshot runs cannot enable production interactive debugging, so this is
            // refused with 409 before authorization runs.
            if (source != null && inspectKind == "enable-production-interactive") { return Results.Json(new { error = "draft_debug_interactive_audit_unavailable" }, statusCode: 409); }
            // Inspect and subscribe need only workflows.read; every other kind, including an empty
            // one, needs workflows.manage. The draft source's definition, project and workspace
            // win over the instance owner. The check at 88 ensures debugInstance is non-null
            // whenever source is null.
            var authorization = Authorize(http, auth, draftInspect ? "workflows.read" : "workflows.manage", source?.DefinitionId ?? runId, draftInteractive || source != null, source?.ProjectId ?? debugInstance!.Owner.ProjectId, source?.WorkspaceId ?? debugInstance!.Owner.WorkspaceId, authenticatedClaims);
            if (authorization.Item1 != null) { return authorization.Item1; }
            var claims = authorization.Item2;
            var mutatesDraft = source != null && (inspectKind == "rerun-node" || inspectKind == "resume-checkpoint");
            // Actor is recorded for production runs and for draft commands that change the draft;
            // other draft commands carry only DebuggerId. Production runs take graphRevision from
            // the body, while draft runs use the source's revision.
            var debugWrite = ReadDebugWrite(inspectBody, http, inspectKind, draftInteractive) with { Actor = source == null || mutatesDraft ? claims.PrincipalId : null, DebuggerId = claims.PrincipalId, RunKind = source == null ? "production" : "draft", GraphRevision = source == null ? ReadDebugInteger(inspectBody, "graphRevision") : source.GraphRevision };
            var controller = new WorkflowVNextDebugController(store);
            var snapshot = await controller.ExecuteAsync(claims.AccountId, runId, debugWrite, cancellationToken);
            return Results.Json(snapshot, JsonOptions);
        }
    }
}
