/*
 * Exposes HTTP routes that let an authenticated client device claim the bundled local machine for
 * its account. The v2 route always answers 426. The v3 route accepts only loopback callers and
 * resolves an authorized account context. It then checks for the "machines.manage" permission and
 * a client principal, runs the enrollment claim, and starts the account's runtime when the claim
 * reports it is activating.
 */
using Dramenex.Auth;
using System.Net;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Enrolls the fixed bundled cell using an account session already authenticated by
/// the server process.
/// </summary>
internal static class BundledLocalMachineEnrollmentEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v2/local/machine-pairing/claim", () => Results.Json(
            new { error = "auth_schema_upgrade_required", message = "Auth V3 is required." },
            statusCode: StatusCodes.Status426UpgradeRequired));

        app.MapPost("/v3/local/machine-pairing/claim", async (
            HttpContext http,
            DeviceAuthService auth,
            AccountAuthorizationPolicy policy,
            BundledLocalMachineEnrollmentService enrollment,
            CellDaemonHostedService daemonSupervisor,
            CancellationToken cancellationToken) =>
        {
            // A missing or non-loopback remote address gets 404 rather than 403, so from other
            // hosts the route answers as if it did not exist.
            if (http.Connection.RemoteIpAddress is not { } remote || !IPAddress.IsLoopback(remote))
            {
                return Results.NotFound();
            }

            try
            {
                // A context stored earlier in the pipeline under this key is reused; only when it
                // is absent is the Authorization header validated here.
                var context = http.Items["dramenex.auth-v3.authorized-context"] as AuthorizedAccountContext;
                if (context is null)
                {
                    var header = http.Request.Headers.Authorization.ToString();
                    if (string.IsNullOrWhiteSpace(header))
                    {
                        return Results.Json(new { error = "missing_authorization" }, statusCode: StatusCodes.Status401Unauthorized);
                    }

                    // The whole header value, scheme included, is handed to ValidateBearer.
                    context = policy.Create(auth.ValidateBearer(header));
                }

                context.Demand("machines.manage");
                // Sessions without a client device id are refused, because the claim is keyed to
                // the calling device.
                if (!context.IsClient || string.IsNullOrWhiteSpace(context.ClientDeviceId))
                {
                    return Results.Json(new { error = "client_principal_required" }, statusCode: StatusCodes.Status403Forbidden);
                }

                var result = await enrollment.ClaimForClientAsync(
                    context.AccountId,
                    context.ClientDeviceId,
                    cancellationToken).ConfigureAwait(false);
                // Runtime startup is requested only for an activating claim; its return value is
                // discarded and the claim result is returned either way.
                if (result.Activating)
                {
                    _ = await daemonSupervisor.EnsureRuntimeAsync(
                        context.AccountId,
                        cancellationToken).ConfigureAwait(false);
                }

                return Results.Ok(result);
            }
            catch (DeviceAuthException ex)
            {
                return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException ex)
            {
                return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (DevicePairingException ex)
            {
                return Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: StatusCodes.Status409Conflict);
            }
        });
    }
}
