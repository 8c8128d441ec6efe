/*
 * Keeps one cached credential set, guarded by a single-entry semaphore. On each request it loads
 * the set from the store if needed, runs it through the bundled refresh helper, and checks that
 * the token's account matches the configured machine-membership account. On a mismatch it drops
 * the cache and records a repair marker. InvalidateAsync clears the cache so the next call reads
 * the store again.
 */
using Dramenex.Daemon.Auth;
using Dramenex.Daemon.Bootstrap;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Serialized access to the daemon's server credentials: loads them from the store, refreshes
/// the access token, and drops credentials that belong to an account other than the expected
/// machine-membership account.
/// </summary>
public sealed class ServerAuthTokenSource
{
    private readonly IServiceProvider _services;
    private readonly CredentialsStore _store;
    private readonly DramenexPaths _paths;
    private readonly ILogger<ServerAuthTokenSource> _logger;
    private readonly string? _expectedAccountId;
    /// <summary>
    /// A null value means the next GetCredentialsAsync call reads from the store; it is read and
    /// written only while holding _gate.
    /// </summary>
    private Credentials? _current;
    /// <summary>
    /// Only one caller at a time may load, refresh or clear _current.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ServerAuthTokenSource(
        IServiceProvider services,
        CredentialsStore store,
        DramenexPaths paths,
        ILogger<ServerAuthTokenSource> logger,
        IOptions<DramenexOptions> options)
    {
        _services = services;
        _store = store;
        _paths = paths;
        _logger = logger;
        _expectedAccountId = options.Value.MachineMembershipAccountId;
    }

    public async Task<string?> GetTokenAsync(CancellationToken ct = default) =>
        (await GetCredentialsAsync(ct).ConfigureAwait(false))?.Token;

    public async Task<Credentials?> GetCredentialsAsync(CancellationToken ct = default)
    {
        // Every call, cached or not, hands _current to the refresh helper before returning.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_current is null)
                _current = await _store.ReadAsync(ct).ConfigureAwait(false);
            if (_current is null)
                return null;

            // ServerApiClient is resolved from the provider on each call, not injected.
            var client = _services.GetRequiredService<ServerApiClient>();
            var refreshed = await BundledLocalCredentialsBootstrap.TryRefreshAccessTokenAsync(
                _store, client, _paths, _current, _logger, ct, null, _expectedAccountId).ConfigureAwait(false);
            // On a null refresh result the previously cached credentials stay in _current.
            if (refreshed is null)
                return null;

            _current = refreshed;
            // Refreshed credentials with a blank token are still cached, but callers get null.
            if (string.IsNullOrWhiteSpace(_current.Token))
                return null;

            // The check runs only when an expected account is configured, and the comparison is
            // case-sensitive, so a token for "Acct" does not match "acct".
            if (!string.IsNullOrWhiteSpace(_expectedAccountId)
                && !string.Equals(CoreAuthTokenContextParser.ParseToken(_current.Token).AccountId, _expectedAccountId, StringComparison.Ordinal))
            {
                _current = null;
                // Clearing _current first means the next call reads the store again.
                await MachineMembershipRepairState.TryMarkAsync(_paths, ct).ConfigureAwait(false);
                return null;
            }

            return _current;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task InvalidateAsync(CancellationToken ct = default)
    {
        // Taking the gate means the cache is never cleared while a load or refresh is running.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _current = null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
