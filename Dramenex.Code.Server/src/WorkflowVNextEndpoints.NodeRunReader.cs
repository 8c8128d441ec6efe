using Dramenex.Auth;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// The reader PreviewDraftDebugAsync (.DraftDebugRuns) hands its request to: the node runs of a run as
    /// the debugger shows them, read with the run's read permission (a draft-snapshot run's against
    /// its draft's definition), as the debug reads of .RunDebugInspection check it.
    /// </summary>
    private static class WorkflowVNextNodeRunReader
    {
        public static async Task<IResult> PreviewAsync(HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
        {
            try
            {
                var authentication = Authenticate(http, auth);
                if (authentication.Failure is not null) return authentication.Failure;
                var run = await store.GetRunAsync(authentication.Claims.AccountId, runId, cancellationToken);
                if (run is null) return NotFound();
                var authorized = run.ExecutionSourceKind == "draft-snapshot"
                    ? await AuthorizeDraftSourceAsync()
                    : Authorize(http, auth, "workflows.read", runId, false, null, null, authentication.Claims);
                if (authorized.Failure is not null) return authorized.Failure;
                var nodes = await store.GetDebugNodeSnapshotsAsync(authorized.Claims!.AccountId, runId, cancellationToken);
                return Results.Json(new { runId, nodes }, JsonOptions);

                async Task<(IResult? Failure, DeviceAuthClaims? Claims)> AuthorizeDraftSourceAsync()
                {
                    var source = await store.GetExecutionSourceAsync(authentication.Claims.AccountId, runId, cancellationToken);
                    return Authorize(http, auth, "workflows.read", source.DefinitionId, false, source.ProjectId, source.WorkspaceId, authentication.Claims);
                }
            }
            catch (WorkflowVNextNotFoundException)
            {
                return NotFound();
            }
        }
    }
}
