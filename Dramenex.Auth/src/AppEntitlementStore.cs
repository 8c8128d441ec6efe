/*
 * Records which capabilities an account holds for an application's package, keyed by package
 * digest and contribution, and answers whether a given request is covered. UpsertAsync validates
 * and trims its inputs, then creates or updates the single row matching the full key.
 * IsEntitledAsync reads enabled, unexpired rows and matches digest and contribution in memory.
 * ListAsync returns an account's rows as records. Each call opens and disposes its own database
 * context built from the stored options, so no context is shared between calls.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

public sealed class AppEntitlementStore : IAppEntitlementStore
{
    private readonly CellDatabaseOptions options;

    public AppEntitlementStore(CellDatabaseOptions options) => this.options = options;

    /// <summary>
    /// Creates or refreshes one entitlement and returns it as a record. Invalid account,
    /// application, package or capability throws AccountAuthorizationException before the database
    /// is touched.
    /// </summary>
    public async Task<AppEntitlement> UpsertAsync(string accountId, string applicationId,
        string packageId, string capability, string? packageDigest = null,
        string? contributionId = null, bool enabled = true, long? expiresAt = null,
        CancellationToken cancellationToken = default)
    {
        var account = RequireId(accountId, "account_required", "Account id is required.");
        // The registry returns the application's own id, and that id is what gets stored rather
        // than the caller's text.
        var application = RequireApplicationId(applicationId);
        var package = RequireId(packageId, "package_required", "Package id is required.");
        var cap = RequireId(capability, "capability_required", "Capability is required.");
        // A blank digest or contribution is stored as null. IsEntitledAsync rejects blank values,
        // so such rows never grant access.
        var digest = NormalizeDigest(packageDigest);
        var contribution = string.IsNullOrWhiteSpace(contributionId) ? null : contributionId.Trim();
        await using var context = NewContext();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The lookup uses all six key parts. Rows that differ only in digest or contribution are
        // therefore separate entitlements.
        var row = await context.AppEntitlements.SingleOrDefaultAsync(item =>
            item.AccountId == account && item.ApplicationId == application &&
            item.PackageId == package && item.Capability == cap &&
            item.PackageDigest == digest && item.ContributionId == contribution,
            cancellationToken);
        if (row is null)
        {
            row = new CellAppEntitlement
            {
                Id = "aet_" + Guid.NewGuid().ToString("N")[..16],
                AccountId = account,
                ApplicationId = application,
                PackageId = package,
                PackageDigest = digest,
                Capability = cap,
                ContributionId = contribution,
                Enabled = enabled,
                ExpiresAt = expiresAt,
                CreatedAt = now,
                UpdatedAt = now
            };
            context.AppEntitlements.Add(row);
        }
        else
        {
            // Only Enabled, ExpiresAt and UpdatedAt change on an existing row. Id and CreatedAt
            // are kept, and passing null for expiresAt clears any earlier expiry.
            row.Enabled = enabled;
            row.ExpiresAt = expiresAt;
            row.UpdatedAt = now;
        }
        await context.SaveChangesAsync(cancellationToken);
        return ToRecord(row);
    }

    /// <summary>
    /// The request's digest and contribution must both be non-blank or the answer is false without
    /// a query. The other ids are compared exactly as passed, without trimming or registry lookup.
    /// </summary>
    public async Task<bool> IsEntitledAsync(string accountId, string applicationId,
        string packageId, string capability, string? packageDigest = null,
        string? contributionId = null, long? now = null, CancellationToken cancellationToken = default)
    {
        // Callers can pass their own clock in Unix milliseconds so that several checks share one
        // instant.
        var clock = now ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var digest = NormalizeDigest(packageDigest);
        var contribution = string.IsNullOrWhiteSpace(contributionId) ? null : contributionId.Trim();
        if (string.IsNullOrWhiteSpace(digest) || string.IsNullOrWhiteSpace(contribution))
            return false;
        await using var context = NewContext();
        var rows = await context.AppEntitlements.Where(item =>
            item.AccountId == accountId && item.ApplicationId == applicationId &&
            item.PackageId == packageId && item.Capability == capability &&
            item.Enabled &&
            (item.ExpiresAt == null || item.ExpiresAt >= clock))
            .ToListAsync(cancellationToken);
        // A capability is tied to one digest and either applies package-wide
        // (`package`) or to one explicit contribution.
        return rows.Any(item => item.PackageDigest == digest &&
            (string.Equals(item.ContributionId, contribution, StringComparison.Ordinal) ||
             string.Equals(item.ContributionId, "package", StringComparison.Ordinal)));
    }

    /// <summary>
    /// A null or whitespace applicationId lists the account's rows for all applications. The
    /// results are sorted by application, then package.
    /// </summary>
    public async Task<IReadOnlyList<AppEntitlement>> ListAsync(string accountId,
        string? applicationId = null, CancellationToken cancellationToken = default)
    {
        await using var context = NewContext();
        var query = context.AppEntitlements.Where(row => row.AccountId == accountId);
        if (!string.IsNullOrWhiteSpace(applicationId))
            query = query.Where(row => row.ApplicationId == applicationId);
        var rows = await query.OrderBy(row => row.ApplicationId)
            .ThenBy(row => row.PackageId).ToListAsync(cancellationToken);
        return rows.Select(ToRecord).ToArray();
    }

    private CellDbContext NewContext() => new(CellDbContextFactory.CreateOptions(options));

    private static AppEntitlement ToRecord(CellAppEntitlement row) => new(
        row.Id, row.AccountId, row.ApplicationId, row.PackageId, row.PackageDigest,
        row.Capability, row.ContributionId, row.Enabled, row.ExpiresAt, row.CreatedAt, row.UpdatedAt);

    private static string RequireApplicationId(string applicationId)
    {
        if (!RegisteredApplications.TryGet(applicationId.Trim(), out var application))
            throw new AccountAuthorizationException("unknown_application", "The application is not registered.");
        return application.Id;
    }

    /// <summary>
    /// The trimmed value must be 1 to 200 characters. Null becomes empty and fails with the given
    /// code and message.
    /// </summary>
    private static string RequireId(string? value, string code, string message)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length is < 1 or > 200)
            throw new AccountAuthorizationException(code, message);
        return trimmed;
    }

    private static string? NormalizeDigest(string? packageDigest)
    {
        var trimmed = packageDigest?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }
}
