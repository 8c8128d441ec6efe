using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Extensions.Broker;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// One account-scoped subscription, including the explicit reason it can produce no
/// callback.
/// </summary>
internal sealed record ExtensionSubscriptionStatus(
    string EventType,
    string ContributionId,
    string ComponentId,
    string PackageDigest,
    bool Enabled,
    bool Effective,
    string? Reason,
    long Cursor);

/// <summary>
/// One account's operator-facing extension status. Effectiveness is computed rather
/// than stored: a subscription is eligible only while the installed manifest's authority
/// does not block it, its package digest is still the active one, the broker treats that
/// digest as authoritative, and the account has the row enabled. Any failed condition
/// gives the blocking status code.
/// </summary>
internal sealed record ExtensionAccountStatus(
    string PackageId,
    string AccountId,
    string ActiveDigest,
    ManifestAuthorityStatus Authority,
    IReadOnlyList<ExtensionSubscriptionStatus> Subscriptions,
    int Effective,
    int Suspended);

/// <summary>
/// Computes durable and live status without changing package choice. Packages the
/// broker does not treat as authoritative report <c>package-not-active</c> rather than
/// implying they can accept callbacks.
/// </summary>
internal sealed class ExtensionAccountStatusService
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly IExtensionCapabilityBroker? _broker;

    /// <summary>
    /// Created with the same database factory and live broker used by the dispatch engine.
    /// Supplying no broker yields a database-only view in which any active digest is
    /// treated as authoritative.
    /// </summary>
    public ExtensionAccountStatusService(
        IDbContextFactory<CellDbContext> contextFactory,
        IExtensionCapabilityBroker? broker = null)
    {
        _contextFactory = contextFactory;
        _broker = broker;
    }

    /// <summary>
    /// Reads one installed extension's account-scoped subscriptions. Unknown accounts
    /// have no rows; callers must be shown an empty explicit list, not a manifest default.
    /// </summary>
    public async Task<ExtensionAccountStatus> ReadAsync(
        string accountId, ModuleInstallDetails details, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(details);

        var (state, install) = (details.State, details.InstallDirectory);
        var authority = InstalledManifestOfRecord.Inspect(state, install);
        // A blank active digest counts as none. Every row then fails the ordinal digest comparison
        // and reports package-digest-superseded, never package-not-active.
        string? active = string.IsNullOrWhiteSpace(state.ActiveDigest) ? null : state.ActiveDigest;
        // The broker is asked only when an active digest exists. With no broker, any non-blank
        // active digest passes.
        bool authoritative = active is not null && (_broker is null ||
            _broker.IsAuthoritative(state.ModuleId, active));
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // This is a read-only query ordered by event type. An account with no rows yields an empty
        // list and zero counts.
        var rows = await context.ExtensionEventConsumers.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.PackageId == state.ModuleId)
            .OrderBy(row => row.EventType)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var subscriptions = rows.Select(row =>
        {
            string? reason = ReasonFor(row.Enabled, row.PackageDigest, row.LastErrorCode, authority,
                active, authoritative);
            return new ExtensionSubscriptionStatus(row.EventType, row.ContributionId, row.ComponentId,
                row.PackageDigest, row.Enabled, reason is null, reason, row.Cursor);
        }).ToList();
        var effective = subscriptions.Count(item => item.Effective);
        // Suspended means every row with a reason, so disabled and blocked rows count together.
        // For example, 5 rows with 2 effective give 3 suspended.
        return new ExtensionAccountStatus(state.ModuleId, accountId, active, authority,
            subscriptions, effective, subscriptions.Count - effective);
    }

    private static string? ReasonFor(bool enabled, string consumerDigest, string? lastErrorCode,
        ManifestAuthorityStatus authority, string? activeDigest, bool authoritative)
    {
        // The checks run in priority order, so a blocking manifest code hides every other reason.
        // A disabled row's own code shows only when the package itself could deliver.
        if (authority.Blocks)
        {
            return authority.Code;
        }
        if (!string.Equals(consumerDigest, activeDigest, StringComparison.Ordinal))
        {
            return "package-digest-superseded";
        }
        if (!authoritative)
        {
            return "package-not-active";
        }
        if (!enabled)
        {
            // A disabled row with a stored error code reports that code instead of the generic
            // "disabled".
            return string.IsNullOrWhiteSpace(lastErrorCode) ? "disabled" : lastErrorCode;
        }
        return null;
    }
}
