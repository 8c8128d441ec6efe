using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The daemon's side of native source preparation (Dramenex.Daemon ExecutionNativeSourcePreparationHttpClient),
/// under the authenticated machine's target: "authorize" answers a preparation request with the
/// short-lived authorization ExecutionNativeSourcePreparationContextAuthority issues, "evidence"
/// records a verified receipt on the node attempt under the machine's credential version, where
/// ExecutionNativeSourcePreparationReceiptStore reads it.
/// </summary>
internal static class ExecutionNativeSourcePreparationEndpoints
{
    /// <summary>
    /// Both routes go through HandleAsync. It authenticates the daemon, buffers the body and runs
    /// the handler inside the machine operation context.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        app.MapPost("/v1/execution-native/daemon/{targetId}/source-preparation/authorize", (HttpContext http, DeviceAuthService auth, string targetId, CancellationToken cancellationToken) =>
            HandleAsync(http, auth, targetId, async (body, services) =>
            {
                // The parser is given the current time in Unix milliseconds.
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var request = ExecutionNativeSourcePreparationProtocol.ParseRequestJson(body, now);
                var authorization = await services.GetRequiredService<ExecutionNativeSourcePreparationContextAuthority>()
                    .AuthorizeAsync(request, cancellationToken).ConfigureAwait(false);
                // A null authorization is a 403; otherwise the body is the protocol's own
                // serialization, sent as raw bytes.
                return authorization is null
                    ? Results.Json(new { error = "source_preparation_authority_denied" }, statusCode: StatusCodes.Status403Forbidden)
                    : Results.Bytes(ExecutionNativeSourcePreparationProtocol.SerializeAuthorizationJson(authorization), "application/json");
            }, cancellationToken));

        app.MapPost("/v1/execution-native/daemon/{targetId}/source-preparation/evidence", (HttpContext http, DeviceAuthService auth, string targetId, CancellationToken cancellationToken) =>
            HandleAsync(http, auth, targetId, async (body, services) =>
            {
                // A refused response and a scope outside the authenticated account, target or
                // machine get the same 403 and the same error.
                var refresh = ExecutionNativeSourcePreparationProtocol.ParseEvidenceRefreshJson(body, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                var scope = refresh.Request.Scope;
                // Current and CurrentScope are available only because HandleAsync runs this
                // handler inside RunAsync.
                var machine = ExecutionNativeMachineOperationContext.Current;
                var authenticated = ExecutionNativeMachineOperationContext.CurrentScope;
                if (!refresh.Response.Accepted
                    || scope.AccountId != authenticated.AccountId
                    || scope.TargetId != authenticated.TargetId
                    || scope.MachineId != authenticated.MachineId)
                    return Results.Json(new { error = "source_preparation_evidence_denied" }, statusCode: StatusCodes.Status403Forbidden);
                var current = await services.GetRequiredService<ExecutionNativeSourcePreparationContextAuthority>()
                    .ValidateCurrentScopeAsync(scope, cancellationToken).ConfigureAwait(false);
                // A receipt is recorded only for the current scope, under the credential version the machine signed in with.
                if (current is null || current.MachineCredentialVersion != machine.CredentialVersion)
                    return Results.Json(new { error = "source_preparation_evidence_denied" }, statusCode: StatusCodes.Status403Forbidden);
                var receipt = refresh.Response.Receipt;
                var receiptJson = System.Text.Json.JsonSerializer.Serialize(receipt, Json);
                var digest = ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(receipt);
                var validatedAt = refresh.Response.ValidatedAtUnixMilliseconds;
                await using var context = await services.GetRequiredService<IDbContextFactory<CellDbContext>>()
                    .CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
                // The update runs in the database without loading the row. Exactly one attempt
                // must match; none gives a 409. Recording again for the same attempt overwrites
                // the earlier receipt.
                var updated = await context.WorkflowVNextNodeAttempts
                    .Where(attempt => attempt.AccountId == scope.AccountId
                        && attempt.RunId == scope.RunId
                        && attempt.NodeId == scope.NodeId
                        && attempt.AttemptNumber == scope.AttemptNumber)
                    .ExecuteUpdateAsync(setters => setters
                        .SetProperty(attempt => attempt.NativeSourcePreparationReceiptJson, receiptJson)
                        .SetProperty(attempt => attempt.NativeSourcePreparationReceiptDigest, digest)
                        .SetProperty(attempt => attempt.NativeSourcePreparationValidatedAtUnixMilliseconds, validatedAt)
                        .SetProperty(attempt => attempt.NativeSourcePreparationMachineCredentialVersion, current.MachineCredentialVersion),
                        cancellationToken).ConfigureAwait(false);
                return updated == 1
                    ? Results.Json(new { recorded = true, receiptDigest = digest })
                    : Results.Json(new { error = "source_preparation_attempt_unavailable" }, statusCode: StatusCodes.Status409Conflict);
            }, cancellationToken));
    }

    /// <summary>
    /// Authentication happens before the body is read, so a refused caller's body is never
    /// buffered.
    /// </summary>
    private static async Task<IResult> HandleAsync(
        HttpContext http,
        DeviceAuthService auth,
        string targetId,
        Func<byte[], IServiceProvider, Task<IResult>> handle,
        CancellationToken cancellationToken)
    {
        var (failure, claims) = ExecutionEnvironmentWorkerReportEndpoints.AuthorizeDaemon(http, auth);
        if (failure is not null) return failure;
        // The whole body is buffered because the handlers take it as a byte array.
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        var scope = new ExecutionNativeMachineAuthenticatedScope(claims!, claims!.AccountId, claims.PrincipalId, claims.MachineId!, targetId);
        try
        {
            return await ExecutionNativeMachineOperationContext.RunAsync(
                scope, () => handle(buffer.ToArray(), http.RequestServices), cancellationToken).ConfigureAwait(false);
        }
        catch (ExecutionNativeSourcePreparationProtocolException exception)
        {
            // Protocol exceptions become 400 and authorization exceptions 403; any other exception
            // propagates.
            return Results.BadRequest(new { error = exception.Code });
        }
        catch (AccountAuthorizationException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: StatusCodes.Status403Forbidden);
        }
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
}
