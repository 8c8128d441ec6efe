using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Code.Server;

/// <summary>
/// Server side of the daemon's native machine transport (Dramenex.Daemon ExecutionNativeHttpTransport): one
/// POST per operation under the authenticated machine's target, answered by the registered durable
/// native store, authority, binding resolver and proof store.
/// </summary>
internal static class ExecutionNativeMachineEndpoints
{
    /// <summary>
    /// One route serves every operation. The daemon is authenticated first. Then the operation name
    /// is checked, the body parsed, and the identity and binding generation checked before any
    /// store is touched.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        app.MapPost("/v1/execution-native/daemon/{targetId}/{operation}", async (
            HttpContext http,
            DeviceAuthService auth,
            string targetId,
            string operation,
            CancellationToken cancellationToken) =>
        {
            // An unauthenticated call fails here before the operation name is looked at, so its
            // answer never depends on the operation; past this line claims is set, which the !
            // uses below rely on.
            var (failure, claims) = ExecutionEnvironmentWorkerReportEndpoints.AuthorizeDaemon(http, auth);
            if (failure is not null) return failure;
            // An unknown operation is a 404 and the body is never read.
            if (!ExecutionNativeMachineOperations.IsKnown(operation))
                return Results.NotFound(new { error = "operation_unknown" });

            ExecutionNativeMachineRequest? request;
            try
            {
                // Malformed JSON is a 400 "request_invalid"; a body that is the JSON literal null
                // deserializes to null and is answered "request_required" below.
                request = await JsonSerializer.DeserializeAsync<ExecutionNativeMachineRequest>(
                    http.Request.Body, Json, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { error = "request_invalid" });
            }
            if (request is null) return Results.BadRequest(new { error = "request_required" });
            // Account, principal and machine come from the signed-in claims and only the target
            // from the route; every later identity check compares against this scope, never
            // against the request.
            var scope = new ExecutionNativeMachineAuthenticatedScope(
                claims!, claims!.AccountId, claims.PrincipalId, claims.MachineId!, targetId);
            var services = http.RequestServices;
            var bindings = services.GetRequiredService<IExecutionNativeMachineBindingQualificationResolver>();
            try
            {
                // Binding and maintenance requests are checked with no expected generation; every
                // other operation passes its own BindingGeneration to Require.
                var isBinding = operation is ExecutionNativeMachineOperations.Binding or ExecutionNativeMachineOperations.BindingMaintenance;
                ExecutionNativeMachineProtocol.Require(request, operation, isBinding ? null : request.BindingGeneration);
                if (isBinding)
                {
                    // Binding resolves the target's current qualification; maintenance resolves
                    // against the generation the daemon names.
                    var resolution = operation == ExecutionNativeMachineOperations.Binding
                        ? await bindings.ResolveAsync(scope, cancellationToken).ConfigureAwait(false)
                        : await bindings.ResolveMaintenanceAsync(scope, request.BindingGeneration, cancellationToken).ConfigureAwait(false);
                    // A resolution that is not ready still gets the full body, with 503, so the
                    // daemon can read UnavailableReason; BindingGeneration and TargetPolicy are
                    // null when there is no qualification.
                    return Results.Json(new ExecutionNativeMachineBindingResponse
                    {
                        ContractVersion = request.ContractVersion,
                        AccountId = scope.AccountId,
                        MachineId = scope.MachineId,
                        TargetId = targetId,
                        BindingGeneration = resolution.Qualification?.BindingGeneration!,
                        Ready = resolution.Ready,
                        UnavailableReason = resolution.UnavailableReason,
                        TargetPolicy = resolution.Qualification?.TargetPolicy
                    }, Json, statusCode: resolution.Ready ? StatusCodes.Status200OK : StatusCodes.Status503ServiceUnavailable);
                }

                // The identity the daemon sends must name the same account, machine and target as
                // its credentials and route; a mismatch is a 403 and reaches no store.
                var wire = request.Identity!;
                if (wire.AccountId != scope.AccountId || wire.MachineId != scope.MachineId || wire.TargetId != targetId)
                    return Results.Json(new { error = "execution_native_identity_scope_mismatch" }, statusCode: StatusCodes.Status403Forbidden);
                // The binding is resolved again on every operation, so work sent under an older
                // generation gets 409 once the binding moves on. When the binding is ready but on
                // another generation the resolver gives no reason, hence the
                // "binding_generation_changed" fallback.
                var current = await bindings.ResolveAsync(scope, cancellationToken).ConfigureAwait(false);
                if (!current.Ready || current.Qualification!.BindingGeneration != request.BindingGeneration)
                    return Results.Json(Reply(request, scope) with
                    {
                        BindingGeneration = null!,
                        UnavailableReason = current.UnavailableReason ?? "binding_generation_changed"
                    }, Json, statusCode: StatusCodes.Status409Conflict);

                // HandleAsync runs inside the operation context for this scope; code under it
                // reads the authenticated machine from ExecutionNativeMachineOperationContext.
                var reply = await ExecutionNativeMachineOperationContext.RunAsync(
                    scope,
                    () => HandleAsync(services, scope, request, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                return Results.Json(reply, Json);
            }
            catch (ExecutionNativeMachineProtocolException exception)
            {
                // Protocol exceptions from anywhere above, including ToOperation and the
                // unknown-operation default, become a 400 carrying their code.
                return Results.BadRequest(new { error = exception.Code });
            }
            catch (AccountAuthorizationException exception)
            {
                return Results.Json(new { error = exception.Code }, statusCode: StatusCodes.Status403Forbidden);
            }
        });
    }

    /// <summary>
    /// Each case dereferences only the request fields its operation uses, so those fields must be
    /// present for that operation.
    /// </summary>
    private static async Task<ExecutionNativeMachineResponse> HandleAsync(
        IServiceProvider services,
        ExecutionNativeMachineAuthenticatedScope scope,
        ExecutionNativeMachineRequest request,
        CancellationToken cancellationToken)
    {
        var store = services.GetRequiredService<IDurableNativeExecutionStore>();
        var wire = request.Identity!;
        var identity = new DurableNativeExecutionIdentity(
            wire.AccountId, wire.MachineId, wire.TargetId, wire.RunId, wire.AttemptId, wire.OperationId, wire.ExecutionId, wire.Fence);
        // The reply starts accepted; each case either adds its payload or turns it into a refusal
        // with a reason.
        var reply = Reply(request, scope);
        switch (request.Operation)
        {
            case ExecutionNativeMachineOperations.Get:
                return WithRecord(reply, await store.GetAsync(identity, cancellationToken).ConfigureAwait(false));
            case ExecutionNativeMachineOperations.Reconcile:
                // Reconcile hands the store the claim id and lease expiry the daemon observed;
                // false becomes a refusal.
                return Accepted(reply, await store.ReconcileExpiredClaimAsync(
                    identity, request.ObservedClaimId!, request.ObservedClaimLeaseExpiresAtUnixMilliseconds!.Value, cancellationToken).ConfigureAwait(false));
            case ExecutionNativeMachineOperations.Claim:
            {
                // LeaseMilliseconds is taken as milliseconds, e.g. 30000 gives a 30 s lease; a
                // null claim means nothing was claimed and is a refusal, not an error.
                var claim = await store.ClaimAsync(identity, TimeSpan.FromMilliseconds(request.LeaseMilliseconds!.Value), cancellationToken).ConfigureAwait(false);
                return claim is null
                    ? Accepted(reply, false)
                    : reply with
                    {
                        Claim = new ExecutionNativeMachineClaim
                        {
                            ContractVersion = request.ContractVersion,
                            Record = ToWire(claim.Record, request.ContractVersion),
                            ClaimId = claim.ClaimId,
                            LeaseExpiresAtUnixMilliseconds = claim.LeaseExpiresAt
                        }
                    };
            }
            case ExecutionNativeMachineOperations.StartIntent:
                // Only stores that pin at start return an at-start cleanup pin with the
                // acceptance; with any other store no pin is ever sent.
                if (store is IDurableNativeExecutionPinnedStartStore pinned)
                {
                    var started = await pinned.MarkStartIntentWithPinAsync(identity, request.ClaimId!, cancellationToken).ConfigureAwait(false);
                    return started.Accepted
                        ? reply with { AtStartCleanupPin = started.AtStartCleanupPin }
                        : Accepted(reply, false);
                }
                return Accepted(reply, await store.MarkStartIntentAsync(identity, request.ClaimId!, cancellationToken).ConfigureAwait(false));
            case ExecutionNativeMachineOperations.Renew:
                return Accepted(reply, await store.RenewClaimAsync(
                    identity, request.ClaimId!, TimeSpan.FromMilliseconds(request.LeaseMilliseconds!.Value), cancellationToken).ConfigureAwait(false));
            case ExecutionNativeMachineOperations.Append:
                return Accepted(reply, await store.AppendOutputAsync(
                    identity, request.ClaimId!, request.Stream!, request.Text!, request.Truncated!.Value, cancellationToken).ConfigureAwait(false));
            case ExecutionNativeMachineOperations.Complete:
                return WithRecord(reply, await store.CompleteAsync(
                    identity, request.ClaimId!, request.State!, request.ExitCode, request.ErrorCode, cancellationToken).ConfigureAwait(false));
            case ExecutionNativeMachineOperations.Cancel:
                return WithRecord(reply, await store.RequestCancelAsync(identity, cancellationToken).ConfigureAwait(false));
            case ExecutionNativeMachineOperations.CancelFromController:
                // Controller cancellation needs a store implementing the controller interface;
                // without one it is always refused.
                return store is IDurableNativeExecutionControllerCancellationStore controller
                    ? WithRecord(reply, await controller.CancelFromControllerAsync(identity, request.ControllerOwner!, cancellationToken).ConfigureAwait(false))
                    : Accepted(reply, false);
            case ExecutionNativeMachineOperations.Output:
            {
                // Each chunk's Sequence goes out as its Cursor; the daemon resumes reading at
                // NextCursor.
                var page = await store.ReadOutputAsync(identity, request.Cursor!.Value, cancellationToken).ConfigureAwait(false);
                return reply with
                {
                    OutputPage = new ExecutionNativeMachineOutputPage
                    {
                        ContractVersion = request.ContractVersion,
                        Chunks = page.Chunks.Select(chunk => new ExecutionNativeMachineOutputChunk
                        {
                            ContractVersion = request.ContractVersion,
                            Stream = chunk.Stream,
                            Cursor = chunk.Sequence,
                            Text = chunk.Text,
                            Truncated = chunk.Truncated
                        }).ToArray(),
                        NextCursor = page.NextCursor,
                        Truncated = page.Truncated,
                        Complete = page.Complete
                    }
                };
            }
            case ExecutionNativeMachineOperations.Authorize:
                // The reply stays Accepted; the verdict travels in Authorized. An unknown or
                // missing authorization operation throws and becomes a 400.
                return reply with
                {
                    Authorized = await services.GetRequiredService<IDurableNativeExecutionAuthority>().IsAuthorizedAsync(
                        identity, ToOperation(request.AuthorizationOperation), cancellationToken).ConfigureAwait(false)
                };
            case ExecutionNativeMachineOperations.AuthorizeProcess:
            {
                var process = request.Process!;
                // Literal values and opaque handles are passed on as received, nulls included.
                var descriptor = new DurableNativeExecutionProcessDescriptor(
                    process.PayloadHash,
                    process.Executable,
                    process.Arguments,
                    process.WorkingDirectory,
                    process.TimeoutMs,
                    process.ToolchainDirectories,
                    process.EnvironmentBindings.Select(binding => new DurableNativeExecutionEnvironmentBinding(
                        binding.Name, binding.LiteralValue!, binding.OpaqueHandle!)).ToArray());
                return reply with
                {
                    Authorized = await services.GetRequiredService<IDurableNativeExecutionAuthority>().IsProcessAuthorizedAsync(
                        identity, descriptor, ToOperation(request.AuthorizationOperation), cancellationToken).ConfigureAwait(false)
                };
            }
            case ExecutionNativeMachineOperations.StartedIsolationProof:
                // The proof store compares the identity with the scope itself and refuses a
                // mismatch.
                return Accepted(reply, await services.GetRequiredService<IExecutionNativeStartedIsolationProofStore>().AcceptAsync(
                    scope, identity, request.ClaimId!, request.StartedIsolationProof!, cancellationToken).ConfigureAwait(false));
            case ExecutionNativeMachineOperations.ColdCleanupRecovery:
                // ExecutionNativeColdCleanupRecoveryDescriptorAuthority answers this once it is in the build
                // (it needs ExecutionNativeAtStartCleanupSnapshot and the admission authority); until then it is refused.
                return reply with { Accepted = false, UnavailableReason = "cold_cleanup_recovery_unavailable" };
            default:
                throw new ExecutionNativeMachineProtocolException("operation_unknown");
        }
    }

    /// <summary>
    /// Contract version and binding generation are echoed from the request; account, machine and
    /// target always come from the authenticated scope.
    /// </summary>
    private static ExecutionNativeMachineResponse Reply(ExecutionNativeMachineRequest request, ExecutionNativeMachineAuthenticatedScope scope) => new()
    {
        ContractVersion = request.ContractVersion,
        AccountId = scope.AccountId,
        MachineId = scope.MachineId,
        TargetId = scope.TargetId,
        BindingGeneration = request.BindingGeneration,
        Accepted = true
    };

    /// <summary>A refused operation carries a reason, as the transport's response check requires.</summary>
    private static ExecutionNativeMachineResponse Accepted(ExecutionNativeMachineResponse reply, bool accepted)
        => accepted ? reply : reply with { Accepted = false, UnavailableReason = "execution_native_operation_refused" };

    /// <summary>
    /// A missing record is a refusal with "execution_native_record_unavailable", not an error
    /// status.
    /// </summary>
    private static ExecutionNativeMachineResponse WithRecord(ExecutionNativeMachineResponse reply, DurableNativeExecutionRecord? record)
        => record is null
            ? reply with { Accepted = false, UnavailableReason = "execution_native_record_unavailable" }
            : reply with { Record = ToWire(record, reply.ContractVersion) };

    private static ExecutionNativeMachineRecord ToWire(DurableNativeExecutionRecord record, string contractVersion) => new()
    {
        ContractVersion = contractVersion,
        ExecutionId = record.ExecutionId,
        AccountId = record.AccountId,
        MachineId = record.MachineId,
        TargetId = record.TargetId,
        PayloadHash = record.PayloadHash,
        State = record.State,
        CancelRequested = record.CancelRequested,
        AttemptCount = record.AttemptCount,
        ClaimId = record.ClaimId,
        ClaimLeaseExpiresAtUnixMilliseconds = record.ClaimLeaseExpiresAt,
        StartedAtUnixMilliseconds = record.StartedAt,
        ExitCode = record.ExitCode,
        ErrorCode = record.ErrorCode,
        OutputTruncated = record.OutputTruncated
    };

    /// <summary>
    /// Null or any unlisted value throws "authorization_operation_invalid", which the route answers
    /// with 400.
    /// </summary>
    private static DurableNativeExecutionOperation ToOperation(string? operation) => operation switch
    {
        ExecutionNativeMachineAuthorizationOperations.Read => DurableNativeExecutionOperation.Read,
        ExecutionNativeMachineAuthorizationOperations.Start => DurableNativeExecutionOperation.Start,
        ExecutionNativeMachineAuthorizationOperations.Output => DurableNativeExecutionOperation.Output,
        ExecutionNativeMachineAuthorizationOperations.Continue => DurableNativeExecutionOperation.Continue,
        ExecutionNativeMachineAuthorizationOperations.Cancel => DurableNativeExecutionOperation.Cancel,
        ExecutionNativeMachineAuthorizationOperations.Complete => DurableNativeExecutionOperation.Complete,
        _ => throw new ExecutionNativeMachineProtocolException("authorization_operation_invalid")
    };

    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reading, shared by request parsing and
    /// every reply.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
