/*
 * Gets the daemon an Auth V3 access token it can use. TryEnsureCredentialsAsync reads the stored
 * credentials and passes them to TryRefreshAccessTokenAsync. That method returns a cached
 * refreshed result for the home directory if usable, then the given token, and otherwise refreshes
 * through the server with the refresh token and a 32-byte DPoP seed. The cache and the per-home
 * semaphores are static dictionaries keyed by the full home path, compared case-insensitively on
 * Windows. The token helpers decode the JWT payload only to read its exp and scope claims.
 */
using System.Collections.Concurrent;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Auth;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Contracts;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Bootstrap;

public static partial class BundledLocalCredentialsBootstrap
{
    /// <summary>
    /// Holds the latest refreshed credentials per home directory for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Credentials> RefreshedCredentials = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// One single-slot semaphore per home directory, so two callers for the same home never refresh
    /// at once and spend the rotating refresh token twice.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> RefreshGates = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public static async Task<Credentials?> TryEnsureCredentialsAsync(
        CredentialsStore credentialsStore,
        ServerApiClient serverApi,
        DramenexPaths paths,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken ct = default,
        string? machineId = null,
        string? expectedAccountId = null)
    {
        var existing = await credentialsStore.ReadAsync(ct).ConfigureAwait(false);
        // No stored credentials means nothing to refresh, so the caller gets null and a warning
        // naming the home directory.
        if (existing is null)
        {
            logger.LogWarning(
                "No Auth V3 machine membership is provisioned under {Home}; machine linking is required.",
                paths.HomeDir);
            return null;
        }

        return await TryRefreshAccessTokenAsync(credentialsStore, serverApi, paths, existing, logger, ct, machineId, expectedAccountId).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the credentials with a usable access token: the cached refresh for this home, the
    /// given ones while their token lasts, or a new token pair from the server, whose rotated
    /// refresh token is written back to the store. One refresh runs at a time per home; null when
    /// no refresh is possible or it fails.
    /// </summary>
    public static async Task<Credentials?> TryRefreshAccessTokenAsync(
        CredentialsStore credentialsStore,
        ServerApiClient serverApi,
        DramenexPaths paths,
        Credentials existing,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken ct = default,
        string? machineId = null,
        string? expectedAccountId = null)
    {
        var key = CacheKey(paths);
        var gate = RefreshGates.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked inside the gate, so a caller that waited behind a refresh picks up its
            // result instead of refreshing again.
            if (RefreshedCredentials.TryGetValue(key, out var cached) &&
                HasUsableToken(cached) && TokenMatchesAccount(cached.Token, expectedAccountId))
            {
                return cached;
            }

            if (HasUsableToken(existing) && TokenMatchesAccount(existing.Token, expectedAccountId))
            {
                return existing;
            }

            // cached is set by TryGetValue even when the check above failed; its refresh token is
            // the newer rotated one, so it is preferred over the stored credentials.
            var current = cached ?? existing;
            // The pattern both requires the DPoP seed to be exactly 32 bytes and binds it for the
            // refresh call.
            if (string.IsNullOrWhiteSpace(current.RefreshToken) || current.MachineDpopSigningSeed is not { Length: 32 } seed)
            {
                logger.LogWarning("Machine {MachineId} has no refresh token or DPoP key; machine linking is required.", machineId);
                return null;
            }

            AuthV3RefreshTokens tokens;
            try
            {
                tokens = await serverApi.RefreshAuthV3SessionAsync(current.RefreshToken, seed, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or System.Text.Json.JsonException)
            {
                logger.LogWarning(ex, "Auth V3 token refresh for machine {MachineId} failed.", machineId);
                // Only these three exception types turn into null; cancellation and other
                // exceptions propagate to the caller.
                return null;
            }

            var refreshed = current with { Token = tokens.AccessToken, RefreshToken = tokens.RefreshToken };
            // Only data-key credentials are written back to the store; others live only in the
            // in-memory cache.
            if (refreshed.IsDataKey)
            {
                await credentialsStore.WriteDataKeyAsync(
                    refreshed.Token,
                    refreshed.PublicKey!,
                    refreshed.MachineKey!,
                    ct,
                    refreshed.MachineSigningSeed,
                    refreshed.RefreshToken,
                    refreshed.MachineExchangePrivateKey,
                    refreshed.MachineDpopSigningSeed,
                    refreshed.AccountContentKey).ConfigureAwait(false);
            }

            RefreshedCredentials[key] = refreshed;
            return refreshed;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// A null or blank expected account accepts any token; otherwise the token's account id must
    /// match exactly.
    /// </summary>
    private static bool TokenMatchesAccount(string token, string? expectedAccountId) =>
        string.IsNullOrWhiteSpace(expectedAccountId) ||
        string.Equals(CoreAuthTokenContextParser.ParseToken(token).AccountId, expectedAccountId, StringComparison.Ordinal);

    /// <summary>
    /// Usable means a readable exp more than one minute away plus the code:daemon scope; a token
    /// expiring in 30 seconds triggers a refresh.
    /// </summary>
    private static bool HasUsableToken(Credentials credentials) =>
        TryGetTokenExpiry(credentials.Token, out var expiresAt) &&
        expiresAt - DateTimeOffset.UtcNow > TimeSpan.FromMinutes(1) &&
        TokenHasScopes(credentials.Token, "code:daemon");

    private static string CacheKey(DramenexPaths paths)
        => Path.GetFullPath(paths.HomeDir);

    /// <summary>
    /// exp must be a JSON integer; a missing, string or fractional exp gives false.
    /// </summary>
    internal static bool TryGetTokenExpiry(string token, out DateTimeOffset expiresAt)
    {
        expiresAt = default;
        if (!TryDecodeJwtPayload(token, out var json))
        {
            return false;
        }

        try
        {
            using var payload = System.Text.Json.JsonDocument.Parse(json);
            if (payload.RootElement.TryGetProperty("exp", out var expElement) &&
                expElement.TryGetInt64(out var exp))
            {
                expiresAt = DateTimeOffset.FromUnixTimeSeconds(exp);
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// The scope claim is one space-separated string, so "code:daemon tools" satisfies a request
    /// for code:daemon; every required scope must appear, compared ordinally.
    /// </summary>
    internal static bool TokenHasScopes(string token, params string[] requiredScopes)
    {
        if (requiredScopes.Length == 0)
        {
            return true;
        }

        if (!TryDecodeJwtPayload(token, out var json))
        {
            return false;
        }

        try
        {
            using var payload = System.Text.Json.JsonDocument.Parse(json);
            if (!payload.RootElement.TryGetProperty("scope", out var scopeElement) ||
                scopeElement.ValueKind != System.Text.Json.JsonValueKind.String ||
                string.IsNullOrWhiteSpace(scopeElement.GetString()))
            {
                return false;
            }

            var scopes = new HashSet<string>(
                scopeElement.GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                StringComparer.Ordinal);
            return requiredScopes.All(scopes.Contains);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryDecodeJwtPayload(string token, out string json)
    {
        json = string.Empty;
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        var parts = token.Split('.');
        if (parts.Length < 2)
        {
            return false;
        }

        try
        {
            // Converts base64url to standard base64 and restores padding: a 10-character segment
            // gets two '=' and an 8-character one gets none.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + ((4 - payload.Length % 4) % 4), '=');
            json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
