/*
 * Accepts worker reports that an authenticated machine daemon posts for a target execution
 * environment, and returns the policy version the report store gives back. The route first runs
 * the shared bearer check. It then reads the body in chunks capped at 16 KiB, deserializes it with
 * web JSON defaults, and passes it to the store with the caller's account, principal and machine
 * ids. Failures become JSON error bodies: 401 or 403 for authorization, 413 for oversize, 400 for
 * empty or invalid input, and 404 for an unknown environment.
 */
using System.Text.Json;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

internal static class ExecutionEnvironmentWorkerReportEndpoints
{
    /// <summary>
    /// Cap of 16 * 1024 = 16384 bytes, applied both to the declared Content-Length and to the bytes
    /// actually read.
    /// </summary>
    private const int MaximumRequestBytes = 16 * 1024;

    public static void MapRoutes(WebApplication app)
    {
        app.MapPost(
            "/v1/execution-environments/daemon/{targetId}/worker-report",
            async (
                HttpContext http,
                Dramenex.Auth.DeviceAuthService auth,
                ExecutionEnvironmentWorkerReportStore reports,
                string targetId,
                CancellationToken cancellationToken) =>
            {
                var (failure, claims) = AuthorizeDaemon(http, auth);
                if (failure is not null)
                {
                    return failure;
                }

                ExecutionWorkerReport? report;
                // Rejects early on a declared oversize length; a missing Content-Length is null
                // and does not match, so the read loop below still enforces the cap.
                if (http.Request.ContentLength is > MaximumRequestBytes)
                {
                    return Results.Json(new { error = "worker_report_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
                }

                try
                {
                    using var body = new MemoryStream();
                    var buffer = new byte[4096];
                    while (true)
                    {
                        var read = await http.Request.Body.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                        if (read == 0)
                        {
                            break;
                        }

                        // Checked before writing, so the buffer never exceeds the cap; with 14000
                        // bytes held, a 4096-byte read makes 18096 and returns 413.
                        if (body.Length + read > MaximumRequestBytes)
                        {
                            return Results.Json(new { error = "worker_report_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
                        }

                        body.Write(buffer, 0, read);
                    }

                    if (body.Length == 0)
                    {
                        return Results.BadRequest(new { error = "worker_report_required" });
                    }

                    // Rewinds after the writes so deserialization starts at the first byte.
                    body.Position = 0;
                    report = JsonSerializer.Deserialize<ExecutionWorkerReport>(body, JsonOptions);
                }
                catch (JsonException)
                {
                    return Results.BadRequest(new { error = "worker_report_invalid" });
                }

                // A body holding the JSON literal null deserializes to null and lands here.
                if (report is null)
                {
                    return Results.BadRequest(new { error = "worker_report_required" });
                }

                try
                {
                    // Claims is non-null here because AuthorizeDaemon returns claims whenever
                    // failure is null, and that check already required a non-blank MachineId.
                    var version = await reports.ReportAsync(
                        claims!.AccountId,
                        claims.PrincipalId,
                        claims.MachineId!,
                        targetId,
                        report,
                        cancellationToken).ConfigureAwait(false);
                    return Results.Json(new { target_id = targetId, policy_version = version }, JsonOptions);
                }
                catch (ArgumentException)
                {
                    return Results.BadRequest(new { error = "worker_report_invalid" });
                }
                catch (InvalidOperationException exception) when (exception.Message == "execution_environment_not_found")
                {
                    return Results.NotFound(new { error = "execution_environment_not_found" });
                }
            });
    }

    /// <summary>
    /// Returns exactly one non-null item: either a failure result or claims. The native machine
    /// routes use the same check.
    /// </summary>
    internal static (IResult? Failure, Dramenex.Auth.DeviceAuthClaims? Claims) AuthorizeDaemon(HttpContext http, Dramenex.Auth.DeviceAuthService auth)
    {
        // An absent header yields an empty string, which the blank check below rejects with 401.
        var header = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
        {
            return (Results.Json(new { error = "missing_authorization" }, statusCode: 401), null);
        }

        try
        {
            var claims = auth.ValidateBearer(header);
            // The scope must match exactly, with case-sensitive ordinal comparison.
            if (!claims.Scopes.Contains("code:daemon", StringComparer.Ordinal))
            {
                return (Results.Json(new { error = "insufficient_scope" }, statusCode: 403), null);
            }

            // Requires a machine principal with non-blank machine and principal ids, the values
            // the report route hands to the store.
            return claims.PrincipalKind == "machine" && !string.IsNullOrWhiteSpace(claims.MachineId) && !string.IsNullOrWhiteSpace(claims.PrincipalId)
                ? (null, claims)
                : (Results.Json(new { error = "machine_principal_required" }, statusCode: 403), null);
        }
        catch (Dramenex.Auth.DeviceAuthException exception)
        {
            // Passes the validation failure's code and message back to the caller with 401.
            return (Results.Json(new { error = exception.Code, detail = exception.Message }, statusCode: 401), null);
        }
    }

    /// <summary>
    /// Web defaults match property names case-insensitively when reading and are used for both the
    /// request and the response.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
