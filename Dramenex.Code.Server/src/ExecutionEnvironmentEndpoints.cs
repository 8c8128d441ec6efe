/*
 * Maps the HTTP endpoints through which users and machine daemons manage sandboxed execution
 * environments. Every handler first calls Authorize or AuthorizeDaemon and returns early with that
 * result on failure. It then calls ExecutionEnvironmentStore and, for changes, records a queued
 * background task before publishing an "execution-environment.changed" event to the environment's
 * machine. Daemons poll for desired state and control requests, then report state, recovered
 * storage and control results back. Those reports complete the queued tasks through
 * CompleteEnvironmentTaskAsync. Store failures surface as InvalidOperationException codes, which
 * Error turns into 404, 409 or 400 responses.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Hosting.Abstractions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Maps the HTTP surface for sandboxed execution environments. User routes need the "code:session"
/// scope. Routes under "daemon" and "daemon-control" need "code:daemon" and a machine principal,
/// and act only on that token's machine.
/// </summary>
internal static class ExecutionEnvironmentEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, for both request
    /// bodies and responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Registers every route on the given app; it must run during startup, before the app serves
    /// requests. Each handler reads its services from dependency injection, and the route values
    /// and the request's cancellation token are passed to every store call.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        // Lists the caller's environments, restricted to the account's machines whose RevokedAtMs
        // is null, so environments on revoked machines are not requested by id.
        app.MapGet("/v1/execution-environments", async (HttpContext http, DeviceAuthService auth, ExecutionEnvironmentStore environments, CancellationToken cancellationToken) =>
        {
            var (authError, claims) = Authorize(http, auth, "code:session");
            if (authError is not null) { return authError; }
            // The null-forgiving claims! is sound because Authorize returns non-null claims
            // whenever the error is null.
            var machines = await auth.ListMachinesForAccountAsync(claims!.AccountId, cancellationToken);
            var rows = await environments.ListAsync(
                claims.AccountId,
                machines.Machines.Where(machine => machine.RevokedAtMs is null).Select(machine => machine.MachineId).ToArray(),
                true,
                cancellationToken);
            return Results.Json(new { rows }, JsonOptions);
        });
        // The lookup is keyed by the token's account, so an id belonging to another account gets
        // the same 404 as an id that does not exist.
        app.MapGet("/v1/execution-environments/{environmentId}", async (HttpContext http, DeviceAuthService auth, ExecutionEnvironmentStore environments, string environmentId, CancellationToken cancellationToken) =>
        {
            var (authError, claims) = Authorize(http, auth, "code:session");
            if (authError is not null) { return authError; }
            var row = await environments.FindAsync(claims!.AccountId, environmentId, cancellationToken);
            return row is null ? Results.NotFound(new { error = "execution_environment_not_found" }) : Results.Json(row, JsonOptions);
        });
        // The target machine comes from the route here, while the daemon create route takes it
        // from the token.
        app.MapPost("/v1/machines/{machineId}/execution-environments", async (
            HttpContext http,
            DeviceAuthService auth,
            ExecutionEnvironmentStore environments,
            BackgroundTaskStore tasks,
            ControlEventPublisher controlEvents,
            string machineId,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = Authorize(http, auth, "code:session");
            if (authError is not null) { return authError; }
            // The body is read before the try block, so only failures from the store, task or
            // event calls below go through Error. A body that reads as null passes null for every
            // field to the store.
            var body = await http.Request.ReadFromJsonAsync<CreateBody>(JsonOptions, cancellationToken);
            try
            {
                var environment = await environments.CreateSandboxAsync(claims!.AccountId, new CreateExecutionEnvironmentRequest(
                    machineId,
                    body?.Name,
                    body?.IsDefault,
                    body?.ResourceLimits), cancellationToken);
                // The task is stored before the change event goes out, so a daemon that reacts at
                // once reports against a task that already exists. The sandbox row is already
                // created if task creation throws.
                var task = await CreateTaskAsync(tasks, claims.AccountId, environment, "environment.provision", "Set up sandbox", "Waiting for the machine to provision persistent sandbox storage.", cancellationToken);
                await PublishDesiredStateChangedAsync(controlEvents, claims.AccountId, environment, "created", cancellationToken);
                // 202 is returned because provisioning finishes later on the machine. The returned
                // taskId is the id the daemon's state report must carry for the task to be
                // completed.
                return Results.Json(new { environment, taskId = task.Id }, JsonOptions, statusCode: StatusCodes.Status202Accepted);
            }
            catch (InvalidOperationException error) { return Error(error.Message); }
        });
        // Renames through the store, then notifies the machine with reason "renamed". No
        // background task is created for a rename.
        app.MapPatch("/v1/execution-environments/{environmentId}", async (
            HttpContext http,
            DeviceAuthService auth,
            ExecutionEnvironmentStore environments,
            ControlEventPublisher controlEvents,
            string environmentId,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = Authorize(http, auth, "code:session");
            if (authError is not null) { return authError; }
            // A null body or a missing name passes null to RenameSandboxAsync, which decides
            // whether that is allowed.
            var body = await http.Request.ReadFromJsonAsync<RenameBody>(JsonOptions, cancellationToken);
            try
            {
                var environment = await environments.RenameSandboxAsync(claims!.AccountId, environmentId, body?.Name, cancellationToken);
                await PublishDesiredStateChangedAsync(controlEvents, claims.AccountId, environment, "renamed", cancellationToken);
                return Results.Json(environment, JsonOptions);
            }
            catch (InvalidOperationException error) { return Error(error.Message); }
        });
        // The action comes from the last path segment. A route with a literal "daemon" segment has
        // its own mapping above, so these user routes act only on environments of the token's
        // account.
        app.MapPost("/v1/execution-environments/{environmentId}/{action}", async (
            HttpContext http,
            DeviceAuthService auth,
            ExecutionEnvironmentStore environments,
            BackgroundTaskStore tasks,
            ControlEventPublisher controlEvents,
            string environmentId,
            string action,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = Authorize(http, auth, "code:session");
            if (authError is not null) { return authError; }
            // The body is optional here. It is read only with a JSON content type and a
            // ContentLength other than zero; a null ContentLength, as with chunked bodies, still
            // counts as having content. A bodyless POST skips the read and leaves Force false.
            var body = http.Request.HasJsonContentType() && http.Request.ContentLength != 0
                ? await http.Request.ReadFromJsonAsync<LifecycleBody>(JsonOptions, cancellationToken)
                : null;
            try
            {
                // Only the daemon route passes a caller-chosen force flag. An absent body or
                // absent Force counts as false.
                var result = await environments.BeginLifecycleActionAsync(claims!.AccountId, environmentId, action.Trim().ToLowerInvariant(), body?.Force == true, cancellationToken);
                // A blocked action returns 409. The snapshot is sent under "blocker" instead of
                // being treated as the acted-on environment.
                if (result.BlockedReason is not null)
                {
                    return Results.Json(new
                    {
                        blockedReason = result.BlockedReason,
                        blocker = result.Environment,
                    }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
                }
                // Kind and title come from the path value. For example, action "stop" gives kind
                // "environment.stop" and title "Stop sandbox", because the first character is
                // upper-cased and the rest is appended unchanged.
                var task = await CreateTaskAsync(
                    tasks,
                    claims.AccountId,
                    result.Environment,
                    $"environment.{action}",
                    $"{char.ToUpperInvariant(action[0])}{action[1..]} sandbox",
                    $"Waiting for {result.Environment.Name} on its machine.",
                    cancellationToken);
                // The event reason is the action value, so the daemon sees which action produced
                // the change.
                await PublishDesiredStateChangedAsync(controlEvents, claims.AccountId, result.Environment, action, cancellationToken);
                return Results.Json(new { environment = result.Environment, taskId = task.Id }, JsonOptions, statusCode: StatusCodes.Status202Accepted);
            }
            catch (InvalidOperationException error) { return Error(error.Message); }
        });
        // Lists only the environments on the machine named in the daemon's token. The response
        // wraps them under "executionEnvironments", unlike the user list's "rows".
        app.MapGet("/v1/execution-environments/daemon/tooling", async (HttpContext http, DeviceAuthService auth, ExecutionEnvironmentStore environments, CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            var rows = await environments.ListForMachineAsync(claims!.AccountId, claims.MachineId!, cancellationToken);
            return Results.Json(new { executionEnvironments = rows }, JsonOptions);
        });
        app.MapGet("/v1/execution-environments/daemon/tooling/{environmentId}", async (HttpContext http, DeviceAuthService auth, ExecutionEnvironmentStore environments, string environmentId, CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            var row = await environments.FindAsync(claims!.AccountId, environmentId, cancellationToken);
            // Rows on another machine of the same account get the same 404 as missing rows.
            return row is null || !string.Equals(row.MachineId, claims.MachineId, StringComparison.Ordinal)
                ? Results.NotFound(new { error = "execution_environment_not_found" })
                : Results.Json(new { executionEnvironment = row }, JsonOptions);
        });
        // The machine id is taken from the token, so a daemon can only create sandboxes on its own
        // machine. Otherwise the flow matches the user create route: store, then task, then event.
        app.MapPost("/v1/execution-environments/daemon/tooling", async (
            HttpContext http,
            DeviceAuthService auth,
            ExecutionEnvironmentStore environments,
            BackgroundTaskStore tasks,
            ControlEventPublisher controlEvents,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            var body = await http.Request.ReadFromJsonAsync<CreateBody>(JsonOptions, cancellationToken);
            try
            {
                var environment = await environments.CreateSandboxAsync(claims!.AccountId, new CreateExecutionEnvironmentRequest(
                    claims.MachineId!,
                    body?.Name,
                    body?.IsDefault,
                    body?.ResourceLimits), cancellationToken);
                var task = await CreateTaskAsync(tasks, claims.AccountId, environment, "environment.provision", "Set up sandbox", "Waiting for the machine to provision persistent sandbox storage.", cancellationToken);
                await PublishDesiredStateChangedAsync(controlEvents, claims.AccountId, environment, "created", cancellationToken);
                return Results.Json(new { environment, taskId = task.Id }, JsonOptions, statusCode: StatusCodes.Status202Accepted);
            }
            catch (InvalidOperationException error) { return Error(error.Message); }
        });
        // Lifecycle actions started by the daemon itself are handled here.
        app.MapPost("/v1/execution-environments/daemon/tooling/{environmentId}/{action}", async (
            HttpContext http,
            DeviceAuthService auth,
            ExecutionEnvironmentStore environments,
            BackgroundTaskStore tasks,
            ControlEventPublisher controlEvents,
            string environmentId,
            string action,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            // The store call below is keyed by account only, so the machine match must be checked
            // here first.
            var row = await environments.FindAsync(claims!.AccountId, environmentId, cancellationToken);
            if (row is null || !string.Equals(row.MachineId, claims.MachineId, StringComparison.Ordinal))
            {
                return Results.NotFound(new { error = "execution_environment_not_found" });
            }
            // Normalized once and reused for the store call, task kind, title and event reason.
            // For example, " Start " becomes "start", which gives kind "environment.start" and
            // title "Start sandbox".
            var normalizedAction = action.Trim().ToLowerInvariant();
            try
            {
                // Daemon-started actions never force.
                var result = await environments.BeginLifecycleActionAsync(claims.AccountId, environmentId, normalizedAction, false, cancellationToken);
                // A blocked action returns the same 409 shape as the user lifecycle route.
                if (result.BlockedReason is not null)
                {
                    return Results.Json(new { blockedReason = result.BlockedReason, blocker = result.Environment }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
                }
                var task = await CreateTaskAsync(
                    tasks,
                    claims.AccountId,
                    result.Environment,
                    $"environment.{normalizedAction}",
                    $"{char.ToUpperInvariant(normalizedAction[0])}{normalizedAction[1..]} sandbox",
                    $"Waiting for {result.Environment.Name} on its machine.",
                    cancellationToken);
                await PublishDesiredStateChangedAsync(controlEvents, claims.AccountId, result.Environment, normalizedAction, cancellationToken);
                return Results.Json(new { environment = result.Environment, taskId = task.Id }, JsonOptions, statusCode: StatusCodes.Status202Accepted);
            }
            catch (InvalidOperationException error) { return Error(error.Message); }
        });
        // The daemon's poll for the environments it should hold. The reply also carries the
        // ownership fingerprint the daemon needs for recovery.
        app.MapGet("/v1/execution-environments/daemon/desired", async (
            HttpContext http,
            DeviceAuthService auth,
            ExecutionEnvironmentStore environments,
            [FromServices] RemoteDaemonControlBroker daemonControl,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            // Recorded before the list query, so a poll counts as contact even if the query fails.
            daemonControl.MarkSeen(claims!.AccountId, claims.MachineId!);
            // Only the token's machine id is passed to the store. The Where below filters again on
            // MachineId, so rows the store returns for other machines are dropped from the reply.
            var rows = await environments.ListAsync(claims.AccountId, [claims.MachineId!], false, cancellationToken);
            return Results.Json(new
            {
                executionEnvironments = rows.Where(row => row.MachineId == claims.MachineId),
                recoveryOwnerFingerprint = SandboxRecoveryOwnership.ForAccount(claims.AccountId),
            }, JsonOptions);
        });
        // Lets a daemon report sandbox storage found on disk so the store can adopt it into the
        // account for this machine.
        app.MapPost("/v1/execution-environments/daemon/recovered", async (HttpContext http, DeviceAuthService auth, ExecutionEnvironmentStore environments, CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            var body = await http.Request.ReadFromJsonAsync<RecoveredBody>(JsonOptions, cancellationToken);
            try
            {
                // A missing Roots list becomes an empty array. Missing Id, PersistentRoot or
                // OwnerFingerprint values become empty strings, while CreatedAtMs stays nullable;
                // the store decides which entries to accept.
                var rows = await environments.AdoptRecoveredSandboxesAsync(
                    claims!.AccountId,
                    claims.MachineId!,
                    (body?.Roots ?? []).Select(row => new RecoveredSandboxStorage(
                        row.Id ?? "",
                        row.PersistentRoot ?? "",
                        row.CreatedAtMs,
                        row.OwnerFingerprint ?? "")).ToArray(),
                    cancellationToken);
                return Results.Json(new { rows }, JsonOptions);
            }
            catch (InvalidOperationException error) { return Error(error.Message); }
        });
        // Each poll asks the broker for at most one pending control request for this account and
        // machine.
        app.MapGet("/v1/daemon-control/requests/next", async (
            HttpContext http,
            DeviceAuthService auth,
            [FromServices] RemoteDaemonControlBroker daemonControl,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            // An empty queue yields 204 with no body.
            var request = daemonControl.TryDequeue(claims!.AccountId, claims.MachineId!);
            // A found request is serialized with the same Web options as every other response.
            return request is null ? Results.NoContent() : Results.Json(request, JsonOptions);
        });
        // Delivers a daemon's answer to a control request. The account and machine from the token
        // are passed with the request id, so the broker can match the answer to that machine's
        // request.
        app.MapPost("/v1/daemon-control/requests/{requestId}/complete", async (
            HttpContext http,
            DeviceAuthService auth,
            [FromServices] RemoteDaemonControlBroker daemonControl,
            string requestId,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            var body = await http.Request.ReadFromJsonAsync<DaemonControlResultBody>(JsonOptions, cancellationToken).ConfigureAwait(false);
            // An absent body or one without statusCode gives 0, which is outside 100–599 and is
            // rejected.
            if (body is null || body.StatusCode < 100 || body.StatusCode > 599)
            {
                return Results.BadRequest(new { error = "invalid_daemon_control_result" });
            }
            // A missing Text is relayed as an empty string.
            var text = body.Text ?? string.Empty;
            // Length counts UTF-16 characters, so the limit is 8 × 1024 × 1024 = 8,388,608
            // characters, not bytes.
            if (text.Length > 8 * 1024 * 1024)
            {
                return Results.Json(new { error = "daemon_control_result_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
            }
            JsonElement? json = null;
            // Text that is not valid JSON is still relayed, as text only, with json left null.
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    using var document = JsonDocument.Parse(text);
                    // Cloned because the element would not outlive the document disposed at the
                    // end of this block.
                    json = document.RootElement.Clone();
                }
                catch (JsonException) { }
            }
            // The success flag is true only for 2xx codes. For example, 204 gives true, while 302
            // and 404 give false, and the code itself is passed on unchanged.
            var completed = daemonControl.Complete(
                claims!.AccountId,
                claims.MachineId!,
                requestId,
                new RemoteDaemonControlResponse(
                    body.StatusCode >= 200 && body.StatusCode < 300,
                    body.StatusCode,
                    json,
                    text));
            // 404 when the broker does not accept the completion for this account, machine and
            // request id.
            return completed ? Results.Ok(new { ok = true }) : Results.NotFound(new { error = "daemon_control_request_not_found" });
        });
        // Receives the daemon's observed state for one environment. The store checks that report
        // against the token's account and machine.
        app.MapPost("/v1/execution-environments/daemon/{environmentId}/state", async (
            HttpContext http,
            DeviceAuthService auth,
            ExecutionEnvironmentStore environments,
            BackgroundTaskStore tasks,
            string environmentId,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            var body = await http.Request.ReadFromJsonAsync<DaemonStateBody>(JsonOptions, cancellationToken);
            // Both states are required. The other fields may be null and are passed on as given.
            if (string.IsNullOrWhiteSpace(body?.LifecycleState) || string.IsNullOrWhiteSpace(body.HealthStatus))
            {
                return Results.BadRequest(new { error = "environment_state_required" });
            }
            try
            {
                // Health, storage, usage, capabilities, image and task id are passed through as
                // reported. ResourceUsage and Capabilities stay raw JSON.
                var row = await environments.ApplyDaemonStateAsync(
                    claims!.AccountId,
                    claims.MachineId!,
                    environmentId,
                    body.LifecycleState,
                    body.HealthStatus,
                    body.HealthDetail,
                    body.PersistentRoot,
                    body.ResourceUsage,
                    body.Capabilities,
                    body.Image,
                    body.OperationTaskId,
                    cancellationToken);
                // Runs only after the store accepted the state, so a rejected report leaves tasks
                // untouched.
                await CompleteEnvironmentTaskAsync(tasks, claims.AccountId, row with { OperationTaskId = body.OperationTaskId }, cancellationToken);
                return Results.Json(new { row }, JsonOptions);
            }
            catch (InvalidOperationException error) { return Error(error.Message); }
        });
        // Called by the daemon once a sandbox is gone. operationTaskId is a non-nullable query
        // parameter, so a request without it fails binding with 400 before the handler runs.
        app.MapDelete("/v1/execution-environments/daemon/{environmentId}", async (
            HttpContext http,
            DeviceAuthService auth,
            ExecutionEnvironmentStore environments,
            BackgroundTaskStore tasks,
            string environmentId,
            [FromQuery] string operationTaskId,
            CancellationToken cancellationToken) =>
        {
            var (authError, claims) = AuthorizeDaemon(http, auth);
            if (authError is not null) { return authError; }
            try
            {
                // Read before the destroy so task completion uses a snapshot taken before the row
                // changes. A missing row maps to 404 through Error.
                var before = await environments.FindAsync(claims!.AccountId, environmentId, cancellationToken)
                    ?? throw new InvalidOperationException("execution_environment_not_found");
                // The store receives the machine id and the query's operationTaskId, so any
                // ownership or task checks there apply before any task is touched.
                await environments.CompleteDestroyAsync(claims.AccountId, claims.MachineId!, environmentId, operationTaskId, cancellationToken);
                // The task finished here is the one named by the row's OperationTaskId as read
                // before the destroy. The query value goes only to the store. With LifecycleState
                // set to "destroyed", the task is marked succeeded, not failed.
                await CompleteEnvironmentTaskAsync(
                    tasks,
                    claims.AccountId,
                    before with { LifecycleState = "destroyed", HealthStatus = "unknown" },
                    cancellationToken);
                // The echoed environmentId lets the daemon match the reply to its request.
                return Results.Ok(new { ok = true, environmentId });
            }
            catch (InvalidOperationException error) { return Error(error.Message); }
        });
    }

    /// <summary>
    /// Notifies only the environment's machine. An environment without a machine throws
    /// InvalidOperationException, which callers turn into a 400.
    /// </summary>
    private static Task PublishDesiredStateChangedAsync(
        ControlEventPublisher events,
        string accountId,
        ExecutionEnvironmentSnapshot environment,
        string reason,
        CancellationToken cancellationToken)
        => events.PublishMachineAsync(
            accountId,
            environment.MachineId ?? throw new InvalidOperationException("execution_environment_machine_required"),
            "execution-environment.changed",
            new { environmentId = environment.Id, reason },
            cancellationToken);

    /// <summary>
    /// The task id is the environment's OperationTaskId, so the store must have set it. Otherwise
    /// the error code falls through to 400.
    /// </summary>
    private static async Task<BackgroundTaskSnapshot> CreateTaskAsync(
        BackgroundTaskStore tasks,
        string accountId,
        ExecutionEnvironmentSnapshot environment,
        string kind,
        string title,
        string summary,
        CancellationToken cancellationToken)
    {
        // One timestamp is used for both CreatedAt and UpdatedAt, so a new task starts with equal
        // values.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Written with the "server" producer, state "queued" and ProducerVersion 0.
        // CompleteEnvironmentTaskAsync later raises that version by one when it finishes the task.
        var result = await tasks.UpsertAsync(accountId, new BackgroundTaskSnapshot(
            Id: environment.OperationTaskId ?? throw new InvalidOperationException("environment_operation_task_required"),
            Kind: kind,
            SourceId: null,
            ParentTaskId: null,
            MachineId: environment.MachineId,
            ProjectId: null,
            WorkspaceId: null,
            SessionId: null,
            State: "queued",
            Title: title,
            Summary: summary,
            ProgressCurrent: null,
            ProgressTotal: null,
            ProgressUnit: null,
            DeepLink: environment.MachineId is null ? null : $"/machines/{environment.MachineId}/overview",
            CanCancel: false,
            WarningCode: null,
            ErrorCode: null,
            CreatedAt: now,
            StartedAt: null,
            UpdatedAt: now,
            FinishedAt: null,
            ProducerVersion: 0,
            ExecutionEnvironmentId: environment.Id), "server", cancellationToken: cancellationToken);
        // Only the stored task is returned; callers use its Id as the taskId in their 202
        // responses.
        return result.Task;
    }

    /// <summary>
    /// Finishes the task of this object named by its OperationTaskId, if its kind starts with
    /// "environment."; a report without a task id finishes none. At most 50 tasks are read per call.
    /// </summary>
    private static async Task CompleteEnvironmentTaskAsync(
        BackgroundTaskStore tasks,
        string accountId,
        ExecutionEnvironmentSnapshot environment,
        CancellationToken cancellationToken)
    {
        // The query asks for tasks of this environment, and the result is filtered again on
        // ExecutionEnvironmentId. If the operation task is not among the at most 50 records
        // returned, it is left unchanged.
        var records = (await tasks.ListAsync(accountId, new BackgroundTaskQuery(
            ExecutionEnvironmentId: environment.Id,
            Limit: 50), cancellationToken)).Where(task => task.ExecutionEnvironmentId == environment.Id);
        // One timestamp is shared by UpdatedAt and FinishedAt for every task finished in this
        // call.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A null OperationTaskId matches no record, so reports without a task id change nothing.
        foreach (var task in records.Where(task => task.Id == environment.OperationTaskId && task.Kind.StartsWith("environment.", StringComparison.Ordinal)))
        {
            // Only the "failed" lifecycle state fails the task. Every other state counts as
            // success.
            var failed = environment.LifecycleState == "failed";
            // StartedAt falls back to CreatedAt for tasks never marked started. ProducerVersion
            // goes up by one, for example from 0 to 1, for the "server" producer.
            var updated = task with
            {
                State = failed ? "failed" : "succeeded",
                Summary = failed ? environment.HealthDetail ?? "The environment operation failed." : "Environment operation completed.",
                CanCancel = false,
                ErrorCode = failed ? "environment_operation_failed" : null,
                StartedAt = task.StartedAt ?? task.CreatedAt,
                UpdatedAt = now,
                FinishedAt = now,
                ProducerVersion = task.ProducerVersion + 1,
            };
            await tasks.UpsertAsync(accountId, updated, "server", cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// After this check MachineId is non-blank, which the callers' null-forgiving uses rely on.
    /// </summary>
    private static (IResult? error, DeviceAuthClaims? claims) AuthorizeDaemon(HttpContext http, DeviceAuthService auth)
    {
        // Daemon routes require only the "code:daemon" scope, so a token with only "code:session"
        // gets 403 here.
        var authorized = Authorize(http, auth, "code:daemon");
        if (authorized.error is not null) { return authorized; }
        // A valid daemon-scoped token that is not a machine principal gets 403, not 401.
        if (authorized.claims!.PrincipalKind != "machine" || string.IsNullOrWhiteSpace(authorized.claims.MachineId))
        {
            // Claims are returned as null with the error, so callers never see claims from a
            // rejected principal.
            return (Results.Json(new { error = "machine_principal_required" }, statusCode: StatusCodes.Status403Forbidden), null);
        }
        return authorized;
    }

    /// <summary>
    /// Every listed scope must be present, matched by exact ordinal comparison.
    /// </summary>
    private static (IResult? error, DeviceAuthClaims? claims) Authorize(HttpContext http, DeviceAuthService auth, params string[] scopes)
    {
        // A missing header converts to an empty string, which the blank check below rejects.
        var header = http.Request.Headers.Authorization.ToString();
        // Only a missing or blank header is rejected here. Scheme and token checks are left to
        // ValidateBearer.
        if (string.IsNullOrWhiteSpace(header))
        {
            return (Results.Json(new { error = "missing_authorization" }, statusCode: StatusCodes.Status401Unauthorized), null);
        }
        try
        {
            // The whole header value, including any scheme prefix, is passed to the service.
            var claims = auth.ValidateBearer(header);
            // For example, a token whose scopes hold "Code:Session" fails a "code:session" check
            // because the comparison is ordinal. A token that validates but lacks a scope gets
            // 403.
            return scopes.All(scope => claims.Scopes.Contains(scope, StringComparer.Ordinal))
                ? (null, claims)
                : (Results.Json(new { error = "insufficient_scope" }, statusCode: StatusCodes.Status403Forbidden), null);
        }
        catch (DeviceAuthException error)
        {
            // Validation failures return 401 with the service's error code and message.
            return (Results.Json(new { error = error.Code, message = error.Message }, statusCode: StatusCodes.Status401Unauthorized), null);
        }
    }

    /// <summary>
    /// Maps store error codes to statuses. Any code not listed becomes 400.
    /// </summary>
    private static IResult Error(string code)
        => code switch
        {
            "machine_not_found" or "execution_environment_not_found" => Results.NotFound(new { error = code }),
            "environment_has_active_work" or "environment_has_workspaces" => Results.Conflict(new { error = code }),
            _ => Results.BadRequest(new { error = code }),
        };

    /// <summary>
    /// ResourceLimits stays raw JSON and is handed to the store unread.
    /// </summary>
    private sealed record CreateBody(string? Name, bool? IsDefault, JsonElement? ResourceLimits);
    /// <summary>
    /// Force is read only on the user lifecycle route.
    /// </summary>
    private sealed record LifecycleBody(bool? Force);
    private sealed record RenameBody(string? Name);
    /// <summary>
    /// Every field may be missing. The recovered-storage handler substitutes empty strings for
    /// missing text fields before calling the store.
    /// </summary>
    private sealed record RecoveredSandboxBody(string? Id, string? PersistentRoot, long? CreatedAtMs, string? OwnerFingerprint);
    /// <summary>
    /// Roots may be null, which the handler treats as an empty list.
    /// </summary>
    private sealed record RecoveredBody(IReadOnlyList<RecoveredSandboxBody>? Roots);
    /// <summary>
    /// Only LifecycleState and HealthStatus are checked by the handler. OperationTaskId selects the
    /// task that the report completes.
    /// </summary>
    private sealed record DaemonStateBody(
        string? LifecycleState,
        string? HealthStatus,
        string? HealthDetail,
        string? PersistentRoot,
        string? Image,
        JsonElement? ResourceUsage,
        JsonElement? Capabilities,
        string? OperationTaskId);
    /// <summary>
    /// StatusCode is not nullable, so a missing value reads as 0.
    /// </summary>
    private sealed record DaemonControlResultBody(int StatusCode, string? Text);
}
