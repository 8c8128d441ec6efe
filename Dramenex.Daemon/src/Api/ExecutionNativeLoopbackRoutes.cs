/*
 * Exposes five loopback HTTP POST routes that let a workflow caller submit native work to a host
 * execution environment, then poll its status, page its output, reattach, and cancel it. Every
 * handler runs the same front half: RequireContextAsync authenticates the caller and resolves the
 * account, machine and target scope, then RequireWork parses and validates the "work" object
 * against that scope. Each handler then calls the shared ExecutionNativeWorkerHost and maps the
 * host's result into an ExecutionNativeLoopbackOperationResponse. Host outcomes become a rejected
 * response with a reason code, while validation failures are thrown out of the handler instead.
 */
using System.Text.Json;
using System.Linq;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Registers the route-bound loopback-native work endpoints.
/// The routes delegate submission, status, output, reattachment, and cancellation
/// to the existing durable native worker host.
/// </summary>
public sealed class ExecutionNativeLoopbackRoutes
{
    /// <summary>
    /// 2 * 1024 * 1024 is 2,097,152 bytes, passed to the server as the request body limit for each
    /// route.
    /// </summary>
    private const int MaximumRequestBodyBytes = 2 * 1024 * 1024;

    private readonly SettingsStore _settingsStore;
    private readonly ManagedExecutionEnvironmentService _executionEnvironments;
    /// <summary>
    /// Nullable and not checked in Register: the routes are still registered without a host, and
    /// every handler then answers "worker_unavailable" once the request has passed validation.
    /// </summary>
    private readonly ExecutionNativeWorkerHost? _workerHost;
    /// <summary>
    /// Called with the request body and its account, workspace and target ids before any other
    /// authorization check in RequireContextAsync. It returns nothing, so it can only refuse a
    /// caller by throwing.
    /// </summary>
    private readonly Action<JsonElement, string, string, string> _requireWorkflowCaller;

    public static void Register(
        LocalHttpServer server,
        SettingsStore settingsStore,
        ManagedExecutionEnvironmentService executionEnvironments,
        ExecutionNativeWorkerHost? workerHost,
        Action<JsonElement, string, string, string> requireWorkflowCaller)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(executionEnvironments);
        ArgumentNullException.ThrowIfNull(requireWorkflowCaller);

        ExecutionNativeLoopbackRoutes routes = new(
            settingsStore,
            executionEnvironments,
            workerHost,
            requireWorkflowCaller);

        server.Post(
            "/workflow/native-work/submit",
            routes.SubmitAsync,
            MaximumRequestBodyBytes);
        server.Post(
            "/workflow/native-work/status",
            routes.StatusAsync,
            MaximumRequestBodyBytes);
        server.Post(
            "/workflow/native-work/output",
            routes.OutputAsync,
            MaximumRequestBodyBytes);
        server.Post(
            "/workflow/native-work/reattach",
            routes.ReattachAsync,
            MaximumRequestBodyBytes);
        server.Post(
            "/workflow/native-work/cancel",
            routes.CancelFromControllerAsync,
            MaximumRequestBodyBytes);
    }

    private ExecutionNativeLoopbackRoutes(
        SettingsStore settingsStore,
        ManagedExecutionEnvironmentService executionEnvironments,
        ExecutionNativeWorkerHost? workerHost,
        Action<JsonElement, string, string, string> requireWorkflowCaller)
    {
        _settingsStore = settingsStore;
        _executionEnvironments = executionEnvironments;
        _workerHost = workerHost;
        _requireWorkflowCaller = requireWorkflowCaller;
    }

    /// <summary>
    /// Requests that carry secret handles or secret-kind parameters are rejected before the host is
    /// reached. The handler reads the existing record first and then submits, so a not-ready result
    /// from either call yields "worker_unavailable".
    /// </summary>
    private async Task<object> SubmitAsync(JsonElement body, CancellationToken cancellationToken)
    {
        RouteContext context = await RequireContextAsync(body, cancellationToken).ConfigureAwait(false);
        ValidatedExecutionNativeWorkRequest work = RequireWork(body, context);
        if (HasUnsupportedSecretInputs(work))
        {
            return Rejected(work, "unsupported_execution");
        }

        ExecutionNativeWorkerHost? host = _workerHost;
        if (host is null)
        {
            return Rejected(work, "worker_unavailable");
        }

        // Joins the account, machine, target, run, attempt, operation key, execution id and grant
        // fence. The same identity is used for both GetAsync and SubmitAsync.
        DurableNativeExecutionIdentity identity = ToNativeIdentity(work);
        try
        {
            DurableNativeExecutionHostResult<DurableNativeExecutionRecord> snapshot =
                await host.GetAsync(context.Scope, identity, cancellationToken).ConfigureAwait(false);
            if (!snapshot.IsReady || snapshot.Value is null)
            {
                return Rejected(work, "worker_unavailable");
            }

            // The payload hash comes from the record the host already holds, not from the request
            // body. The other fields come from the validated work, and the environment comes from
            // its inputs.
            DurableNativeExecutionRequest request = new(
                identity,
                snapshot.Value.PayloadHash,
                work.Executable,
                work.Arguments,
                work.WorkingDirectory,
                work.TimeoutMs,
                work.Inputs.Environment,
                GrantId: work.GrantId);

            DurableNativeExecutionHostResult<DurableNativeExecutionRecord> submitted =
                await host.SubmitAsync(context.Scope, request, cancellationToken).ConfigureAwait(false);
            if (!submitted.IsReady || submitted.Value is null)
            {
                return Rejected(work, "worker_unavailable");
            }

            return Accepted(work, submitted.Value);
        }
        catch (InvalidOperationException exception) when (exception.Message == "execution_not_found")
        {
            return Rejected(work, "execution_unavailable");
        }
        catch (UnauthorizedAccessException)
        {
            return Rejected(work, "authority_rejected");
        }
    }

    /// <summary>
    /// Status is a reattach at cursor 0. The attachment's output page is not reshaped by
    /// ToWorkOutput; only its NextCursor is copied into the status's output cursor.
    /// </summary>
    private async Task<object> StatusAsync(JsonElement body, CancellationToken cancellationToken)
    {
        RouteContext context = await RequireContextAsync(body, cancellationToken).ConfigureAwait(false);
        ValidatedExecutionNativeWorkRequest work = RequireWork(body, context);
        ExecutionNativeWorkerHost? host = _workerHost;
        if (host is null)
        {
            return Rejected(work, "worker_unavailable");
        }

        try
        {
            DurableNativeExecutionHostResult<DurableNativeExecutionAttachment> attached =
                await host.ReattachAsync(context.Scope, ToNativeIdentity(work), 0, cancellationToken)
                    .ConfigureAwait(false);
            if (!attached.IsReady || attached.Value is null)
            {
                return Rejected(work, "worker_unavailable");
            }

            return Accepted(
                work,
                attached.Value.Record,
                attached.Value.Output.NextCursor);
        }
        catch (InvalidOperationException exception) when (exception.Message == "execution_not_found")
        {
            return Rejected(work, "execution_unavailable");
        }
        catch (UnauthorizedAccessException)
        {
            return Rejected(work, "authority_rejected");
        }
    }

    /// <summary>
    /// Cursor and page size are validated before the host check, so a malformed request fails with
    /// a bad-request error even when no worker host exists.
    /// </summary>
    private async Task<object> OutputAsync(JsonElement body, CancellationToken cancellationToken)
    {
        RouteContext context = await RequireContextAsync(body, cancellationToken).ConfigureAwait(false);
        ValidatedExecutionNativeWorkRequest work = RequireWork(body, context);
        long cursor = RequireCursor(body);
        int pageSize = RequirePageSize(body);
        // RequireCursor accepts any non-negative long, but the host takes an int. A cursor such as
        // 3,000,000,000 is refused here before the narrowing cast below.
        if (cursor > int.MaxValue)
        {
            throw new LocalHttpBadRequestException("invalid_output_cursor");
        }

        ExecutionNativeWorkerHost? host = _workerHost;
        if (host is null)
        {
            return Rejected(work, "worker_unavailable");
        }

        try
        {
            DurableNativeExecutionHostResult<DurableNativeExecutionOutputPage> page =
                await host.ReadOutputAsync(
                    context.Scope,
                    ToNativeIdentity(work),
                    (int)cursor,
                    cancellationToken).ConfigureAwait(false);
            if (!page.IsReady || page.Value is null)
            {
                return Rejected(work, "worker_unavailable");
            }

            // The page is trimmed to pageSize and checked by ToWorkOutput. The response carries
            // only the output: the state and status slots stay null.
            ExecutionNativeWorkOutputPageResponse response =
                ToWorkOutput(work, page.Value, cursor, pageSize);
            return new ExecutionNativeLoopbackOperationResponse(
                true,
                null,
                null,
                response,
                null);
        }
        catch (InvalidOperationException exception) when (exception.Message == "execution_not_found")
        {
            return Rejected(work, "execution_unavailable");
        }
        catch (UnauthorizedAccessException)
        {
            return Rejected(work, "authority_rejected");
        }
    }

    /// <summary>
    /// Works like OutputAsync but also returns state and status. Both are built from the one
    /// attachment, so they describe the same moment.
    /// </summary>
    private async Task<object> ReattachAsync(JsonElement body, CancellationToken cancellationToken)
    {
        RouteContext context = await RequireContextAsync(body, cancellationToken).ConfigureAwait(false);
        ValidatedExecutionNativeWorkRequest work = RequireWork(body, context);
        long cursor = RequireCursor(body);
        int pageSize = RequirePageSize(body);
        if (cursor > int.MaxValue)
        {
            throw new LocalHttpBadRequestException("invalid_output_cursor");
        }

        ExecutionNativeWorkerHost? host = _workerHost;
        if (host is null)
        {
            return Rejected(work, "worker_unavailable");
        }

        try
        {
            DurableNativeExecutionHostResult<DurableNativeExecutionAttachment> attachment =
                await host.ReattachAsync(
                    context.Scope,
                    ToNativeIdentity(work),
                    (int)cursor,
                    cancellationToken).ConfigureAwait(false);
            if (!attachment.IsReady || attachment.Value is null)
            {
                return Rejected(work, "worker_unavailable");
            }

            ExecutionNativeWorkOutputPageResponse output = ToWorkOutput(
                work,
                attachment.Value.Output,
                cursor,
                pageSize);
            // The status cursor is the output page's NextCursor. For example, chunks with cursors
            // 5 and 6 give a status cursor of 6, and an empty page echoes the requested cursor.
            ExecutionNativeWorkStatusResponse status = ToWorkStatus(
                work,
                attachment.Value.Record,
                output.NextCursor);
            return new ExecutionNativeLoopbackOperationResponse(
                true,
                null,
                attachment.Value.Record.State,
                output,
                status);
        }
        catch (InvalidOperationException exception) when (exception.Message == "execution_not_found")
        {
            return Rejected(work, "execution_unavailable");
        }
        catch (UnauthorizedAccessException)
        {
            return Rejected(work, "authority_rejected");
        }
    }

    /// <summary>
    /// Cancellation is issued on behalf of a named controller owner, which must pass
    /// DurableNativeExecutionControllerOwner.IsValid. An invalid owner throws before the host is
    /// consulted.
    /// </summary>
    private async Task<object> CancelFromControllerAsync(
        JsonElement body,
        CancellationToken cancellationToken)
    {
        RouteContext context = await RequireContextAsync(body, cancellationToken).ConfigureAwait(false);
        ValidatedExecutionNativeWorkRequest work = RequireWork(body, context);
        string controllerOwner = DaemonLoopbackApiServer.RequireString(body, "currentControllerOwner");
        if (!DurableNativeExecutionControllerOwner.IsValid(controllerOwner))
        {
            throw new UnauthorizedAccessException("controller_owner_required");
        }

        ExecutionNativeWorkerHost? host = _workerHost;
        if (host is null)
        {
            return Rejected(work, "worker_unavailable");
        }

        try
        {
            DurableNativeExecutionHostResult<DurableNativeExecutionRecord> cancellation =
                await host.CancelFromControllerAsync(
                    context.Scope,
                    ToNativeIdentity(work),
                    controllerOwner,
                    cancellationToken).ConfigureAwait(false);
            // Unlike the other handlers, a not-ready or empty host result here maps to
            // "authority_rejected" rather than "worker_unavailable".
            if (!cancellation.IsReady || cancellation.Value is null)
            {
                return Rejected(work, "authority_rejected");
            }

            return Accepted(work, cancellation.Value);
        }
        catch (InvalidOperationException exception) when (exception.Message == "execution_not_found")
        {
            return Rejected(work, "execution_unavailable");
        }
        catch (UnauthorizedAccessException)
        {
            return Rejected(work, "authority_rejected");
        }
    }

    /// <summary>
    /// Checks run in order: required strings, the injected caller check, target/environment
    /// equality, the environment lookup, the workspace root, and finally the machine binding. The
    /// first failure throws, so later checks never run for a refused request.
    /// </summary>
    private async Task<RouteContext> RequireContextAsync(
        JsonElement body,
        CancellationToken cancellationToken)
    {
        string accountId = DaemonLoopbackApiServer.RequireString(body, "accountId");
        string workspaceId = DaemonLoopbackApiServer.RequireString(body, "workspaceId");
        string targetId = DaemonLoopbackApiServer.RequireString(body, "targetId");
        string environmentId = DaemonLoopbackApiServer.RequireString(body, "executionEnvironmentId");
        string workspaceRoot = DaemonLoopbackApiServer.RequireString(body, "workspaceRoot");
        string requestMachineId = DaemonLoopbackApiServer.RequireString(body, "machineId");

        _requireWorkflowCaller(body, accountId, workspaceId, targetId);
        // The route only serves work whose target is the execution environment itself. Any
        // difference is refused with "target_environment_mismatch".
        if (!string.Equals(targetId, environmentId, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("target_environment_mismatch");
        }

        // The environment must exist, must report the same id as the target, and must have kind
        // "host" under ordinal comparison. Otherwise the request is refused with
        // "native_host_target_required".
        if (!_executionEnvironments.TryGet(environmentId, out ManagedExecutionEnvironment? environment) ||
            environment is null ||
            !string.Equals(environment.Id, targetId, StringComparison.Ordinal) ||
            !string.Equals(environment.Kind, "host", StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("native_host_target_required");
        }

        // Resolves the supplied root through the environment service and keeps the returned value
        // in the context, not the raw request string.
        string canonicalWorkspaceRoot = _executionEnvironments.RequireWorkspaceRoot(
            environmentId,
            workspaceRoot);
        // The daemon's stored machine id must be non-blank and must match the request's
        // "machineId" exactly. A blank stored id refuses every request.
        Settings settings = await _settingsStore.ReadAsync(cancellationToken)
            .ConfigureAwait(false);
        string machineId = settings.MachineId;
        if (string.IsNullOrWhiteSpace(machineId) || !string.Equals(
                machineId,
                requestMachineId,
                StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("machine_binding_mismatch");
        }

        // The scope uses the stored machine id, which equals the request's after the check above.
        return new RouteContext(
            new DurableNativeExecutionTargetScope(accountId, machineId, targetId),
            workspaceId,
            environmentId,
            canonicalWorkspaceRoot);
    }

    /// <summary>
    /// The "work" property must be a JSON object. A missing or non-object value, a null
    /// deserialization, or a JsonException all surface as bad-request errors.
    /// </summary>
    private static ValidatedExecutionNativeWorkRequest RequireWork(
        JsonElement body,
        RouteContext context)
    {
        if (!body.TryGetProperty("work", out JsonElement workElement) ||
            workElement.ValueKind != JsonValueKind.Object)
        {
            throw new LocalHttpBadRequestException("work is required");
        }

        ExecutionNativeWorkRequest request;
        try
        {
            request = JsonSerializer.Deserialize<ExecutionNativeWorkRequest>(
                workElement,
                Json) ?? throw new LocalHttpBadRequestException("work is required");
        }
        catch (JsonException exception)
        {
            throw new LocalHttpBadRequestException("work_invalid", exception);
        }

        // Collects the names of the request's own environment bindings, skipping null entries and
        // null names, as an ordinal set. A missing list gives an empty set.
        HashSet<string> environmentBindings = request.EnvironmentBindings is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : request.EnvironmentBindings
                .Where(binding => binding is not null)
                .Select(binding => binding.Name)
                .Where(name => name is not null)
                .ToHashSet(StringComparer.Ordinal);

        try
        {
            // The route binding takes account, machine and target from the resolved scope but the
            // execution id from the deserialized request. This validates the work against the
            // caller's scope.
            return ExecutionNativeWorkProtocol.Require(
                request,
                new ExecutionNativeWorkRouteBinding(
                    context.Scope.AccountId,
                    context.Scope.MachineId,
                    context.Scope.TargetId,
                    request.ExecutionId),
                environmentBindings);
        }
        catch (ExecutionNativeWorkProtocolException exception)
        {
            // Protocol failures keep their code as the bad-request message, with the original
            // exception attached.
            throw new LocalHttpBadRequestException(exception.Code, exception);
        }
    }

    /// <summary>
    /// Returns true if the inputs carry at least one secret handle, or if any declared parameter is
    /// of secret kind.
    /// </summary>
    private static bool HasUnsupportedSecretInputs(ValidatedExecutionNativeWorkRequest work)
    {
        if (work.Inputs.SecretHandles.Count > 0)
        {
            return true;
        }

        return work.Parameters.Any(parameter => parameter.Kind == ExecutionParameterKind.Secret);
    }

    private static DurableNativeExecutionIdentity ToNativeIdentity(
        ValidatedExecutionNativeWorkRequest work) =>
        new(
            work.AccountId,
            work.MachineId,
            work.TargetId,
            work.WorkIdentity.RunId,
            work.WorkIdentity.AttemptId,
            work.WorkIdentity.OperationKey,
            work.ExecutionId,
            work.GrantFence);

    /// <summary>
    /// The status's output cursor defaults to 0. StatusAsync is the only caller that passes a real
    /// cursor.
    /// </summary>
    private static ExecutionNativeLoopbackOperationResponse Accepted(
        ValidatedExecutionNativeWorkRequest work,
        DurableNativeExecutionRecord record,
        long outputCursor = 0)
    {
        return new ExecutionNativeLoopbackOperationResponse(
            true,
            null,
            record.State,
            null,
            ToWorkStatus(work, record, outputCursor));
    }

    /// <summary>
    /// Builds a rejection with only the accepted flag set to false and the reason filled in. State,
    /// output and status are all null.
    /// </summary>
    private static ExecutionNativeLoopbackOperationResponse Rejected(
        ValidatedExecutionNativeWorkRequest work,
        string reason)
    {
        return new ExecutionNativeLoopbackOperationResponse(
            false,
            reason,
            null,
            null,
            null);
    }

    /// <summary>
    /// Builds the v1 status from the work's ids and the record's state, claim, lease expiry, exit
    /// code and error code. The result then goes through ExecutionNativeWorkProtocol.RequireStatus
    /// against the same ids before it is returned.
    /// </summary>
    private static ExecutionNativeWorkStatusResponse ToWorkStatus(
        ValidatedExecutionNativeWorkRequest work,
        DurableNativeExecutionRecord record,
        long outputCursor)
    {
        ExecutionNativeWorkRouteBinding binding = new(
            work.AccountId,
            work.MachineId,
            work.TargetId,
            work.ExecutionId);
        return ExecutionNativeWorkProtocol.RequireStatus(
            new ExecutionNativeWorkStatusResponse
            {
                ContractVersion = "dramenex.native-work.v1",
                AccountId = work.AccountId,
                MachineId = work.MachineId,
                TargetId = work.TargetId,
                ExecutionId = work.ExecutionId,
                State = record.State,
                ClaimId = record.ClaimId,
                ClaimLeaseExpiresAtUnixMilliseconds = record.ClaimLeaseExpiresAt,
                ExitCode = record.ExitCode,
                ErrorCode = record.ErrorCode,
                OutputCursor = Math.Max(0, outputCursor)
            },
            binding);
    }

    /// <summary>
    /// Converts a host output page into the v1 wire shape, keeping at most pageSize chunks.
    /// Truncated and Complete are copied from the host page unchanged.
    /// </summary>
    private static ExecutionNativeWorkOutputPageResponse ToWorkOutput(
        ValidatedExecutionNativeWorkRequest work,
        DurableNativeExecutionOutputPage page,
        long requestedCursor,
        int pageSize)
    {
        // Each wire cursor is the host sequence plus one, so a chunk with sequence 0 has cursor 1.
        // The checked addition throws OverflowException if the sequence is long.MaxValue.
        ExecutionNativeWorkOutputChunk[] chunks = page.Chunks
            .Take(pageSize)
            .Select(static chunk =>
                new ExecutionNativeWorkOutputChunk
                {
                    ContractVersion = "dramenex.native-work.v1",
                    Cursor = checked(chunk.Sequence + 1),
                    Stream = chunk.Stream,
                    Text = chunk.Text
                })
            .ToArray();
        // The next cursor is the cursor of the last kept chunk, or the requested cursor when no
        // chunk was kept. With pageSize 2 and sequences 4, 5 and 6, it becomes 6.
        long nextCursor = chunks.Length == 0
            ? requestedCursor
            : chunks[^1].Cursor;
        ExecutionNativeWorkRouteBinding binding = new(
            work.AccountId,
            work.MachineId,
            work.TargetId,
            work.ExecutionId);
        // The requested cursor and page size are passed along so the protocol check can judge the
        // page against what was asked.
        return ExecutionNativeWorkProtocol.RequireOutputPage(
            new ExecutionNativeWorkOutputPageResponse
            {
                ContractVersion = "dramenex.native-work.v1",
                AccountId = work.AccountId,
                MachineId = work.MachineId,
                TargetId = work.TargetId,
                ExecutionId = work.ExecutionId,
                Chunks = Array.AsReadOnly(chunks),
                NextCursor = nextCursor,
                Truncated = page.Truncated,
                Complete = page.Complete
            },
            binding,
            requestedCursor,
            pageSize);
    }

    /// <summary>
    /// "cursor" must be present, fit in an Int64 and be zero or more. Anything else, including a
    /// fractional or string value, gives "invalid_output_cursor".
    /// </summary>
    private static long RequireCursor(JsonElement body)
    {
        if (!body.TryGetProperty("cursor", out JsonElement element) ||
            !element.TryGetInt64(out long cursor) ||
            cursor < 0)
        {
            throw new LocalHttpBadRequestException("invalid_output_cursor");
        }

        return cursor;
    }

    /// <summary>
    /// "pageSize" must be an Int32 from 1 through 128 inclusive. For example, 0 or 129 gives
    /// "invalid_output_page_size".
    /// </summary>
    private static int RequirePageSize(JsonElement body)
    {
        if (!body.TryGetProperty("pageSize", out JsonElement element) ||
            !element.TryGetInt32(out int pageSize) ||
            pageSize < 1 ||
            pageSize > 128)
        {
            throw new LocalHttpBadRequestException("invalid_output_page_size");
        }

        return pageSize;
    }

    /// <summary>
    /// Holds the resolved target scope along with the workspace id, environment id and canonical
    /// workspace root.
    /// </summary>
    private sealed record RouteContext(
        DurableNativeExecutionTargetScope Scope,
        string WorkspaceId,
        string EnvironmentId,
        string WorkspaceRoot);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when "work" is
    /// deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
