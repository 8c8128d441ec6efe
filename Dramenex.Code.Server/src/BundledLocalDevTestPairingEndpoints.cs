/*
 * Serves loopback-only development endpoints that create and approve an account device pairing end
 * to end. Creating a pairing picks the single eligible local account and its first unrevoked
 * device as approver, starts that account's machine runtime, asks the pairing service for a
 * fixture, and records it in the in-memory Pending map. Approval looks up that entry, checks that
 * the test device has claimed the pairing, seals a credential bundle to the claimed key-exchange
 * public key, and approves with the caller's verification code. Approval only works for pairings
 * created by this same process, because the Pending map is the only link between the two calls.
 */
using System.Collections.Concurrent;
using System.Net;
using Dramenex.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Dramenex.Code.Server;

/// <summary>
/// Loopback-only development fixtures for exercising account QR/WebRTC pairing
/// without touching the production account login surface. Never mapped outside
/// the development environment and requires the explicit dev fixture flag.
/// </summary>
internal static class BundledLocalDevTestPairingEndpoints
{
    /// <summary>
    /// Process-wide map from pairing id to owner and expiry, with ordinal keys. An entry leaves it
    /// when a trim finds it expired or when approval succeeds. Everything in it is lost on restart,
    /// so approving an older pairing then returns 404.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PendingPairing> Pending
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Both conditions must hold, and the flag must be exactly "1": values such as "true" or " 1"
    /// leave the endpoints off.
    /// </summary>
    internal static bool IsEnabled(Microsoft.Extensions.Hosting.IHostEnvironment environment, string? flag)
        => environment.IsDevelopment() && string.Equals(flag, "1", StringComparison.Ordinal);

    internal static void Map(WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // The variable is read once, when the routes are mapped, so changing it later has no
        // effect until the app maps again.
        if (!IsEnabled(app.Environment, Environment.GetEnvironmentVariable("DRAMENEX_DEV_TEST_PAIRING")))
        {
            return;
        }

        var group = app.MapGroup("/v3/dev-test-pairings")
            .AddEndpointFilter(async (context, next) =>
            {
                var remote = context.HttpContext.Connection.RemoteIpAddress;
                // A missing remote address is rejected along with non-loopback ones. The 404 makes
                // the route look absent rather than forbidden.
                if (remote is null || !IPAddress.IsLoopback(remote))
                {
                    return Results.NotFound();
                }

                return await next(context).ConfigureAwait(false);
            });

        group.MapPost("", async (BundledLocalDataStore store,
                BundledLocalMachineCredentialRegistry credentials,
                DeviceAuthDatabase database,
                DevicePairingService pairings,
                ICellDaemonRuntimeDemand runtime,
                CancellationToken cancellationToken) =>
        {
            // Trimming on each request is the only cleanup, so stale entries never build up beyond
            // the requests that arrive.
            TrimExpiredPending();

            var accountId = await FindEligibleAccountAsync(
                store,
                credentials,
                cancellationToken).ConfigureAwait(false);

            if (accountId is null)
            {
                return DevError(
                    "dev_pairing_account_unavailable",
                    "The local test server needs exactly one account with both a local machine membership and a configured LLM provider.",
                    StatusCodes.Status409Conflict);
            }

            var devices = await database.ListDevicesAsync(accountId, cancellationToken)
                .ConfigureAwait(false);
            // The approver is the first unrevoked device in the order the database returns.
            var approver = devices.FirstOrDefault(device => device.RevokedAtMs is null);
            if (approver is null)
            {
                return DevError(
                    "dev_pairing_approver_unavailable",
                    "The selected local account has no active client device available to own a pairing.",
                    StatusCodes.Status409Conflict);
            }

            var runtimeReady = await EnsurePairingMachineRuntimeAsync(
                runtime,
                accountId,
                cancellationToken).ConfigureAwait(false);
            if (!runtimeReady)
            {
                return DevError(
                    "dev_pairing_machine_unavailable",
                    "The selected account's local machine runtime could not start for WebRTC pairing.",
                    StatusCodes.Status503ServiceUnavailable);
            }

            var created = await pairings.CreateDevelopmentFixtureAsync(
                accountId,
                approver.DeviceId,
                cancellationToken).ConfigureAwait(false);
            // TryAdd fails only if this pairing id is already tracked.
            if (!Pending.TryAdd(
                    created.PairingId,
                    new PendingPairing(accountId, approver.DeviceId, DateTimeOffset.FromUnixTimeMilliseconds(created.ExpiresAtMs))))
            {
                return DevError(
                    "dev_pairing_unavailable",
                    "Could not create the local test pairing.",
                    StatusCodes.Status503ServiceUnavailable);
            }

            return Results.Ok(created);
        });

        group.MapPost("/{pairingId}/approve", async (
                string pairingId,
                DevTestPairingApprovalRequest request,
                BundledLocalMachineCredentialRegistry credentials,
                DevicePairingService pairings,
                CancellationToken cancellationToken) =>
        {
            TrimExpiredPending();
            if (!Pending.TryGetValue(pairingId, out var pending))
            {
                return Results.NotFound();
            }

            // The null-conditional also covers a missing or null request body.
            if (string.IsNullOrWhiteSpace(request?.VerificationCode))
            {
                return DevError("invalid_request", "verificationCode is required.", StatusCodes.Status400BadRequest);
            }

            try
            {
                var status = await pairings.PollForApproverAsync(
                    pairingId,
                    pending.AccountId,
                    pending.ApprovingDeviceId,
                    cancellationToken).ConfigureAwait(false);
                // The state check is an exact, case-sensitive match, and a claim without a public
                // key also counts as not claimed.
                if (status.State != "claimed"
                    || string.IsNullOrWhiteSpace(status.KeyExchangePublicKey))
                {
                    return DevError("pairing_not_claimed", "The test device has not claimed this pairing.", StatusCodes.Status409Conflict);
                }

                // The bundle is sealed to the public key that the claiming device supplied.
                var bundle = await credentials.SealDevicePairingBundleAsync(
                    pending.AccountId,
                    status.KeyExchangePublicKey,
                    cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(bundle))
                {
                    return DevError(
                        "dev_pairing_key_unavailable",
                        "The local account content key is unavailable for this pairing.",
                        StatusCodes.Status409Conflict);
                }

                var approved = await pairings.ApproveAsync(
                    pairingId,
                    pending.AccountId,
                    pending.ApprovingDeviceId,
                    new ApproveDevicePairingRequest(request.VerificationCode.Trim(), bundle),
                    cancellationToken).ConfigureAwait(false);
                // The entry is removed only after ApproveAsync succeeds. If it throws, the entry
                // stays, so the caller can retry until the pairing expires.
                Pending.TryRemove(pairingId, out _);
                return Results.Ok(approved);
            }
            catch (DevicePairingException ex)
            {
                // Every pairing-service failure becomes a 409 that carries the exception's own
                // code and message.
                return DevError(ex.Code, ex.Message, StatusCodes.Status409Conflict);
            }
        });
    }

    /// <summary>
    /// Validates its arguments and hands the start of the runtime to the demand service. It reports
    /// true only when the runtime is ready.
    /// </summary>
    internal static Task<bool> EnsurePairingMachineRuntimeAsync(
        ICellDaemonRuntimeDemand runtime,
        string accountId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        return runtime.EnsureRuntimeAsync(accountId, cancellationToken);
    }

    private static async Task<string?> FindEligibleAccountAsync(
        BundledLocalDataStore store,
        BundledLocalMachineCredentialRegistry credentials,
        CancellationToken cancellationToken)
    {
        var memberships = await credentials.ListMembershipsAsync(cancellationToken)
            .ConfigureAwait(false);
        // Take(2) is enough to tell exactly one eligible account from several. For example,
        // memberships A, A, B with only B configured give [B], so B is returned. If A and B both
        // have providers, the result is [A, B], which has length 2, so null is returned.
        var eligible = memberships.Select(membership => membership.AccountId)
            .Distinct(StringComparer.Ordinal)
            .Where(accountId => store.ListConfiguredLlmProviderIds(accountId).Count > 0)
            .Take(2)
            .ToArray();
        return eligible.Length == 1 ? eligible[0] : null;
    }

    private static void TrimExpiredPending()
    {
        var now = DateTimeOffset.UtcNow;
        // ConcurrentDictionary allows removal while it is being enumerated, and doing so does not
        // throw.
        foreach (var (id, pending) in Pending)
        {
            // Expiry is inclusive: an entry whose expiry equals the current time is removed.
            if (pending.ExpiresAt <= now)
            {
                Pending.TryRemove(id, out _);
            }
        }
    }

    /// <summary>
    /// Error bodies are JSON with "error" and "message" properties and the given status code.
    /// </summary>
    private static IResult DevError(string error, string message, int statusCode)
        => Results.Json(new { error, message }, statusCode: statusCode);

    /// <summary>
    /// Records which account and device own a created pairing, and when it stops being usable here.
    /// </summary>
    private sealed record PendingPairing(
        string AccountId,
        string ApprovingDeviceId,
        DateTimeOffset ExpiresAt);

    /// <summary>
    /// Body of the approve request. Only the verification code is read from it.
    /// </summary>
    private sealed record DevTestPairingApprovalRequest(string VerificationCode);
}
