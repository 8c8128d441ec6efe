/*
 * Exposes token-guarded HTTP endpoints under /v3/play-review that create and later approve device
 * pairings for one account configured through environment variables. Creation reserves a slot in
 * the static Pending map, keyed by pairing id, once the capacity and per-address rate checks in
 * TryRecordCreate pass. Approval looks that entry up, requires the phone to have claimed the
 * pairing, seals the account's bundle to the phone's key and removes the entry. Both maps are
 * process-wide statics, so every request in the process shares them, and expired entries are
 * dropped lazily whenever a request trims them.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Dramenex.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Dramenex.Code.Server;

/// <summary>
/// Credential-free Google Play review half of device pairing.
/// <para>
/// The review portal creates a pairing for the pinned play-review account, using an active
/// device of that account as the approver. It approves the pairing once the reviewer phone
/// has claimed it, sealing the content bundle to the key that the claiming phone supplied.
/// </para>
/// <para>
/// Gating: mapped only when <c>DRAMENEX_PLAY_REVIEW_PAIRING=1</c> and both the account id and
/// the portal's static Bearer token (<c>DRAMENEX_PLAY_REVIEW_PORTAL_TOKEN</c>) are configured.
/// Every request must present that token. The number of pending pairings is capped and
/// creation is rate limited per caller address.
/// </para>
/// </summary>
internal static class PlayReviewPairingEndpoints
{
    /// <summary>
    /// With three unexpired entries already pending, a fourth creation is refused even if the
    /// caller has rate budget left.
    /// </summary>
    internal const int MaxConcurrentPending = 3;
    internal static readonly TimeSpan CreateWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Twelve creations from one address fit in a ten-minute window; the thirteenth is rejected.
    /// </summary>
    internal const int MaxCreatesPerWindow = 12;

    private sealed record PendingPairing(
        string AccountId,
        string ApprovingDeviceId,
        DateTimeOffset ExpiresAt);

    /// <summary>
    /// Holds one entry per created pairing until it is approved or its expiry passes, and its size
    /// drives both the capacity check and the health count.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PendingPairing> Pending =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Mutable per-address counter for the fixed creation window; the instance is changed in place
    /// rather than replaced.
    /// </summary>
    private sealed class CreateWindowState
    {
        private DateTimeOffset _windowStart;
        private int _count;

        public CreateWindowState(DateTimeOffset windowStart, int count)
        {
            _windowStart = windowStart;
            _count = count;
        }

        public int Count => _count;

        /// <summary>
        /// Returns this same instance so AddOrUpdate stores it unchanged. The window resets only
        /// once strictly more than the window has elapsed: a call at exactly ten minutes still
        /// counts toward the old window.
        /// </summary>
        public CreateWindowState Record(DateTimeOffset now, TimeSpan window)
        {
            if (now - _windowStart > window)
            {
                _windowStart = now;
                _count = 1;
                return this;
            }

            _count++;
            return this;
        }
    }

    private static readonly ConcurrentDictionary<string, CreateWindowState> CreateWindows =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The flag must be exactly "1"; the approver device id is optional and plays no part in
    /// enabling.
    /// </summary>
    internal static bool IsEnabled(string? flag, string? accountId, string? portalToken) =>
        string.Equals(flag, "1", StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(accountId)
        && !string.IsNullOrWhiteSpace(portalToken);

    internal static bool ValidatePortalToken(string? configured, string? supplied)
    {
        if (string.IsNullOrWhiteSpace(configured) || string.IsNullOrWhiteSpace(supplied))
        {
            return false;
        }

        // Both values are trimmed, so surrounding whitespace in the header or the environment
        // value does not affect the match.
        var configuredBytes = Encoding.UTF8.GetBytes(configured.Trim());
        var suppliedBytes = Encoding.UTF8.GetBytes(supplied.Trim());
        try
        {
            // The fixed-time comparison keeps the time taken from depending on where the bytes
            // first differ; unequal lengths return false before it runs.
            return configuredBytes.Length == suppliedBytes.Length
                && CryptographicOperations.FixedTimeEquals(configuredBytes, suppliedBytes);
        }
        finally
        {
            // Runs in finally so the byte copies of both tokens are wiped even if the comparison
            // throws.
            CryptographicOperations.ZeroMemory(configuredBytes);
            CryptographicOperations.ZeroMemory(suppliedBytes);
        }
    }

    internal static bool TryRecordCreate(
        string rateLimitKey,
        DateTimeOffset now,
        out string? errorCode)
    {
        // Trimming first keeps expired pairings from holding capacity slots.
        TrimExpiredPending(now);
        errorCode = null;
        // Capacity is checked before the rate window is touched, so refusals for capacity do not
        // use up the caller's budget.
        if (Pending.Count >= MaxConcurrentPending)
        {
            errorCode = "play_review_pairing_capacity";
            return false;
        }

        // A rejected attempt still increments the count. Example: at t0 a new key starts at 1;
        // calls 2 to 12 within ten minutes pass, call 13 reaches 13 and is refused, and further
        // calls keep rising until the window resets.
        var state = CreateWindows.AddOrUpdate(
            rateLimitKey,
            _ => new CreateWindowState(now, 1),
            (_, existing) => existing.Record(now, CreateWindow));
        if (state.Count > MaxCreatesPerWindow)
        {
            errorCode = "play_review_pairing_rate_limited";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Empties both shared maps so tests begin without pending pairings or rate counts.
    /// </summary>
    internal static void ResetStateForTests()
    {
        Pending.Clear();
        CreateWindows.Clear();
    }

    internal static void SeedPendingForTests(int count, DateTimeOffset expiresAt)
    {
        for (var index = 0; index < count; index++)
        {
            // Keys are test-pending-0, test-pending-1 and so on, so reseeding overwrites rather
            // than adds.
            Pending[$"test-pending-{index}"] = new PendingPairing(
                "test-account",
                "test-device",
                expiresAt);
        }
    }

    internal static void Map(WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Settings are read once here; later changes to the environment take effect only when Map
        // runs again.
        var configuredAccountId = Environment.GetEnvironmentVariable("DRAMENEX_PLAY_REVIEW_ACCOUNT_ID");
        var configuredApproverDeviceId = Environment.GetEnvironmentVariable("DRAMENEX_PLAY_REVIEW_APPROVER_DEVICE_ID");
        var configuredPortalToken = Environment.GetEnvironmentVariable("DRAMENEX_PLAY_REVIEW_PORTAL_TOKEN");
        if (!IsEnabled(
            Environment.GetEnvironmentVariable("DRAMENEX_PLAY_REVIEW_PAIRING"),
            configuredAccountId,
            configuredPortalToken))
        {
            return;
        }

        var trimmedAccountId = configuredAccountId!.Trim();
        var trimmedPortalToken = configuredPortalToken!.Trim();
        // A blank approver id becomes null, which makes ResolveApproverDeviceAsync pick the first
        // non-revoked device.
        var trimmedApproverDeviceId = string.IsNullOrWhiteSpace(configuredApproverDeviceId)
            ? null
            : configuredApproverDeviceId!.Trim();

        var group = app.MapGroup("/v3/play-review")
            .AddEndpointFilter(async (context, next) =>
            {
                var authorization = context.HttpContext.Request.Headers.Authorization.ToString();
                const string bearerPrefix = "Bearer ";
                // A missing header becomes an empty string and fails this prefix check, and the
                // prefix is matched case-insensitively.
                if (!authorization.StartsWith(bearerPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return Results.Unauthorized();
                }

                var token = authorization[bearerPrefix.Length..].Trim();
                if (!ValidatePortalToken(trimmedPortalToken, token))
                {
                    return Results.Unauthorized();
                }

                return await next(context).ConfigureAwait(false);
            });

        group.MapGet("/health", () =>
        {
            // Trimmed first so pending_approvals counts only unexpired pairings.
            TrimExpiredPending(DateTimeOffset.UtcNow);
            return Results.Ok(new
            {
                ok = true,
                play_review_pairing_enabled = true,
                pending_approvals = Pending.Count,
                display_name = "Google Play Review"
            });
        });

        group.MapPost("/pairings", async (
            HttpContext http,
            DeviceAuthDatabase database,
            DevicePairingService pairings,
            BundledLocalMachineCredentialRegistry credentials,
            ICellDaemonRuntimeDemand runtime,
            CancellationToken cancellationToken) =>
        {
            var now = DateTimeOffset.UtcNow;
            // Connections without a known address all share the single "unknown" rate-limit key.
            var remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            if (!TryRecordCreate(remoteIp, now, out var rateError))
            {
                return PlayReviewError(
                    rateError!,
                    rateError == "play_review_pairing_capacity"
                        ? "Too many reviewer pairings are already waiting for claim."
                        : "Reviewer pairing creation is temporarily rate limited.",
                    429);
            }

            // The approver must be a non-revoked device on the pinned account.
            var approver = await ResolveApproverDeviceAsync(
                    database, trimmedAccountId, trimmedApproverDeviceId, cancellationToken)
                .ConfigureAwait(false);
            if (approver is null)
            {
                return PlayReviewError(
                    "play_review_approver_unavailable",
                    "The reviewer account has no active approver device.",
                    503);
            }

            // Runs after the rate slot is recorded, so failures here and below still count against
            // the caller's window.
            if (!await BundledLocalDevTestPairingEndpoints
                    .EnsurePairingMachineRuntimeAsync(runtime, trimmedAccountId, cancellationToken)
                    .ConfigureAwait(false))
            {
                return PlayReviewError(
                    "play_review_machine_unavailable",
                    "The reviewer target machine runtime is unavailable.",
                    503);
            }

            var created = await pairings
                .CreateAsync(trimmedAccountId, approver, cancellationToken)
                .ConfigureAwait(false);
            // The entry carries the approver chosen now, and approval later uses that same device.
            // TryAdd fails only when the id is already in the map.
            if (!Pending.TryAdd(
                created.PairingId,
                new PendingPairing(
                    trimmedAccountId,
                    approver,
                    DateTimeOffset.FromUnixTimeMilliseconds(created.ExpiresAtMs))))
            {
                return PlayReviewError(
                    "play_review_pairing_unavailable",
                    "Could not reserve the reviewer pairing slot.",
                    503);
            }

            return Results.Ok(created);
        });

        group.MapPost("/pairings/{pairingId}/approve", async (
            string pairingId,
            PlayReviewPairingApprovalRequest request,
            BundledLocalMachineCredentialRegistry credentials,
            DevicePairingService pairings,
            CancellationToken cancellationToken) =>
        {
            TrimExpiredPending(DateTimeOffset.UtcNow);
            // Unknown, expired and already approved ids all give the same 404.
            if (!Pending.TryGetValue(pairingId, out var pending))
            {
                return Results.NotFound();
            }

            // Entries whose account differs from the currently configured account are treated as
            // not found.
            if (!string.Equals(pending.AccountId, trimmedAccountId, StringComparison.Ordinal))
            {
                return Results.NotFound();
            }

            // The null-conditional also covers a request body that bound to null.
            if (string.IsNullOrWhiteSpace(request?.VerificationCode))
            {
                return PlayReviewError("invalid_request", "verificationCode is required.", 400);
            }

            try
            {
                var status = await pairings
                    .PollForApproverAsync(pairingId, pending.AccountId, pending.ApprovingDeviceId, cancellationToken)
                    .ConfigureAwait(false);
                // Only the "claimed" state with a phone-supplied public key can proceed; every
                // other state answers 409.
                if (status.State != "claimed" || string.IsNullOrWhiteSpace(status.KeyExchangePublicKey))
                {
                    return PlayReviewError(
                        "pairing_not_claimed",
                        "The reviewer device has not claimed this pairing yet.",
                        409);
                }

                // Seals to the key the claiming phone supplied, so only that phone can open the
                // bundle.
                var sealedBundle = await credentials
                    .SealDevicePairingBundleAsync(
                        pending.AccountId, status.KeyExchangePublicKey!, cancellationToken)
                    .ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(sealedBundle))
                {
                    return PlayReviewError(
                        "play_review_key_unavailable",
                        "The reviewer account content key is unavailable.",
                        409);
                }

                var approved = await pairings
                    .ApproveAsync(
                        pairingId,
                        pending.AccountId,
                        pending.ApprovingDeviceId,
                        new ApproveDevicePairingRequest(request.VerificationCode.Trim(), sealedBundle),
                        cancellationToken)
                    .ConfigureAwait(false);
                // Removed only after approval succeeds; on a DevicePairingException the entry
                // stays so the call can be retried until expiry.
                Pending.TryRemove(pairingId, out _);
                return Results.Ok(approved);
            }
            catch (DevicePairingException exception)
            {
                // The service's own error code and message are passed through, always with status
                // 409.
                return PlayReviewError(exception.Code, exception.Message, 409);
            }
        });
    }

    internal static async Task<string?> ResolveApproverDeviceAsync(
        DeviceAuthDatabase database,
        string accountId,
        string? configuredApproverDeviceId,
        CancellationToken cancellationToken)
    {
        // A configured id is returned only if it is listed for the account and not revoked; when
        // it is revoked the result is null with no fallback to another device.
        if (!string.IsNullOrWhiteSpace(configuredApproverDeviceId))
        {
            var devices = await database.ListDevicesAsync(accountId, cancellationToken)
                .ConfigureAwait(false);
            return devices.Any(device => device.RevokedAtMs is null
                    && string.Equals(device.DeviceId, configuredApproverDeviceId, StringComparison.Ordinal))
                ? configuredApproverDeviceId
                : null;
        }

        var listed = await database.ListDevicesAsync(accountId, cancellationToken).ConfigureAwait(false);
        // The first non-revoked device in list order is used, or null when every listed device is
        // revoked or none is listed.
        return listed.FirstOrDefault(device => device.RevokedAtMs is null)?.DeviceId;
    }

    private static void TrimExpiredPending(DateTimeOffset now)
    {
        // Removing entries while enumerating is allowed for ConcurrentDictionary, so no snapshot
        // is needed.
        foreach (var (pairingId, pending) in Pending)
        {
            // An expiry equal to now already counts as expired.
            if (pending.ExpiresAt <= now)
            {
                Pending.TryRemove(pairingId, out _);
            }
        }
    }

    private static IResult PlayReviewError(string error, string message, int statusCode)
    {
        // Every error body has the shape {error, message}, with error a short machine code and
        // message human text.
        return Results.Json(new { error, message }, statusCode: statusCode);
    }

    /// <summary>
    /// Bound from the JSON body of the approve request; the code is trimmed before it is passed to
    /// ApproveAsync.
    /// </summary>
    private sealed record PlayReviewPairingApprovalRequest(string VerificationCode);
}
