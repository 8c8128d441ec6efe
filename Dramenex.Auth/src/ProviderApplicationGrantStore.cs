/*
 * Stores and checks which applications may use each provider account an account owns, with grants
 * kept as rows in the Cell database. Each public method opens its own database context, does its
 * queries and changes, saves once, and then records an audit entry through the optional sink.
 * UpsertAsync checks its identifiers and that the account owns the provider before writing.
 * HasGrantAsync and EnsureApplicationMayLeaseAsync answer lease checks from the same rows.
 * SeedLegacyCompatibilityGrantsAsync adds grants for existing provider accounts and uses a marker
 * file under the home directory so it runs once per home.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>
/// Owns the durable per-provider-account application grant graph.
/// Administration APIs manage these rows; lease resolution consults them.
/// </summary>
public sealed class ProviderApplicationGrantStore : IProviderApplicationGrantStore
{
    /// <summary>
    /// Marker recorded after <see cref="SeedLegacyCompatibilityGrantsAsync"/>
    /// completes. When it exists the seed is not performed again - disabling
    /// the same applications remains authoritative afterwards.
    /// </summary>
    public const string LegacyMigrationMarker = "legacy-provider-grants.migrated";

    /// <summary>
    /// Applications that receive a compatibility grant when the seed runs.
    /// </summary>
    private static readonly string[] LegacyCompatibilityApps =
        ["app.dramenex-code", "app.dramenex-os", "app.dramenex-mobile"];

    /// <summary>
    /// Database settings used to build every new context and passed to the installed-application
    /// registry during seeding.
    /// </summary>
    private readonly CellDatabaseOptions database;
    /// <summary>
    /// Optional audit sink; when it is null, Audit records nothing.
    /// </summary>
    private readonly IAuthorizationAuditSink? audit;

    public ProviderApplicationGrantStore(CellDatabaseOptions options, IAuthorizationAuditSink? audit = null)
    {
        database = options;
        this.audit = audit;
    }

    public async Task<ProviderApplicationGrant> UpsertAsync(
        string accountId,
        string providerAccountId,
        string applicationId,
        string? createdByApplicationId = null,
        bool enabled = true,
        long? expiresAt = null,
        CancellationToken cancellationToken = default)
    {
        // RequireId trims each identifier and rejects one that is empty or longer than 200
        // characters, so the trimmed values are what get stored and matched.
        var account = RequireId(accountId);
        var provider = RequireId(providerAccountId);
        // The trimmed application id must be registered, and the stored value is the registry's
        // application.Id, not the caller's text.
        if (!RegisteredApplications.TryGet(applicationId.Trim(), out var application))
            throw new AccountAuthorizationException("unknown_application", "The application is not registered.");

        await using var context = NewContext();
        // Throws provider_not_found before any grant is read or written if the provider account
        // does not belong to this account.
        await EnsureProviderOwnedAsync(context, account, provider, cancellationToken).ConfigureAwait(false);
        // A grant is identified by the account, provider and application triple, and
        // SingleOrDefaultAsync expects at most one row for it.
        var row = await context.ProviderApplicationGrants.SingleOrDefaultAsync(
            item => item.AccountId == account
                && item.ProviderAccountId == provider
                && item.ApplicationId == application.Id, cancellationToken);
        if (row is null)
        {
            // The id is "pag_" followed by the first 16 of the 32 hex digits of a new GUID, for 20
            // characters in total.
            row = new CellProviderApplicationGrant
            {
                Id = "pag_" + Guid.NewGuid().ToString("N")[..16],
                AccountId = account, ProviderAccountId = provider,
                ApplicationId = application.Id,
                CreatedByApplicationId = createdByApplicationId,
                Enabled = enabled,
                ExpiresAt = expiresAt,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            context.ProviderApplicationGrants.Add(row);
        }
        else
        {
            // An update replaces Enabled and ExpiresAt, so passing a null expiry clears an
            // existing one.
            row.Enabled = enabled;
            row.ExpiresAt = expiresAt;
            // The original creator is kept, and the new value is stored only if none was recorded
            // before.
            row.CreatedByApplicationId ??= createdByApplicationId;
        }

        await context.SaveChangesAsync(cancellationToken);
        // Upsert is always audited as a success, as "disable" when it stores a disabled grant.
        Audit(account, provider, application.Id, enabled ? "grant" : "disable", "success");
        return ToRecord(row);
    }

    public async Task<IReadOnlyList<ProviderApplicationGrant>> ListAsync(
        string accountId, string? providerAccountId = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = NewContext();
        // The filters use the ids exactly as given, with no trimming or ownership check, so an
        // unknown account gives an empty list.
        IQueryable<CellProviderApplicationGrant> query = context.ProviderApplicationGrants
            .Where(row => row.AccountId == accountId);
        // A null or blank provider id lists the grants for all of the account's providers.
        if (!string.IsNullOrWhiteSpace(providerAccountId))
            query = query.Where(row => row.ProviderAccountId == providerAccountId);

        var rows = await query.OrderBy(row => row.ApplicationId)
            .ToListAsync(cancellationToken);
        return [.. rows.Select(ToRecord)];
    }

    public async Task<int> RevokeAsync(
        string accountId, string providerAccountId,
        string? applicationId = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = NewContext();
        // A null applicationId matches every application granted on this provider account.
        var rows = await context.ProviderApplicationGrants.Where(row =>
            row.AccountId == accountId
            && row.ProviderAccountId == providerAccountId
            && (applicationId == null || row.ApplicationId == applicationId)).ToListAsync(cancellationToken);
        context.ProviderApplicationGrants.RemoveRange(rows);
        // SaveChangesAsync returns the number of rows deleted, so zero means nothing matched and
        // is audited as denied.
        var removed = await context.SaveChangesAsync(cancellationToken);
        // For a revoke of all applications, applicationId is null and the audit record shows
        // "app.unknown".
        Audit(accountId, providerAccountId, applicationId, "revoke", removed > 0 ? "success" : "denied");
        return removed;
    }

    public async Task<int> DisableAsync(
        string accountId, string providerAccountId,
        string? applicationId = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = NewContext();
        var rows = await context.ProviderApplicationGrants.Where(row =>
            row.AccountId == accountId
            && row.ProviderAccountId == providerAccountId
            && (applicationId == null || row.ApplicationId == applicationId)).ToListAsync(cancellationToken);
        foreach (var row in rows) row.Enabled = false;
        // Change tracking saves only rows whose value actually changed, so rows that were already
        // disabled are not counted; zero is audited as denied.
        var changed = await context.SaveChangesAsync(cancellationToken);
        Audit(accountId, providerAccountId, applicationId, "disable", changed > 0 ? "success" : "denied");
        return changed;
    }

    public async Task<bool> HasGrantAsync(
        string accountId, string providerAccountId, string applicationId,
        long? now = null, CancellationToken cancellationToken = default)
    {
        await using var context = NewContext();
        // Times are Unix milliseconds, and a caller can pass now to test against a fixed clock.
        var clock = now ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var owned = await context.IntegrationAccounts.AnyAsync(row =>
            row.Id == providerAccountId && row.AccountId == accountId, cancellationToken);
        // Ownership is checked first, so a grant row left behind for a provider that is no longer
        // owned still gives false.
        if (!owned) return false;

        // The grant must be enabled and not expired, and an expiry equal to the clock still
        // counts. With ExpiresAt 1000, a clock of 1000 gives true and a clock of 1001 gives false.
        return await context.ProviderApplicationGrants.AnyAsync(row =>
            row.AccountId == accountId
            && row.ProviderAccountId == providerAccountId
            && row.ApplicationId == applicationId && row.Enabled
            && (row.ExpiresAt == null || row.ExpiresAt >= clock), cancellationToken);
    }

    public async Task EnsureApplicationMayLeaseAsync(
        string accountId, string providerAccountId, string applicationId,
        CancellationToken cancellationToken = default)
    {
        // Uses the current time, and a missing, disabled or expired grant or an unowned provider
        // all end in the same application_not_granted error.
        if (await HasGrantAsync(accountId, providerAccountId, applicationId, cancellationToken: cancellationToken)
            .ConfigureAwait(false))
            return;
        throw new ProviderCredentialLeaseException("application_not_granted",
            "This application is not granted to use the provider account.");
    }

    public async Task<int> SeedLegacyCompatibilityGrantsAsync(
        string? homeDirectory = null, CancellationToken cancellationToken = default)
    {
        // Once the marker file is present the seed never runs again.
        if (!string.IsNullOrWhiteSpace(homeDirectory)
            && File.Exists(MarkerPath(homeDirectory)))
            return 0;

        // With a home directory only the product-installed applications receive
        // a compatibility grant; while suite development mode is enabled the
        // locally discovered applications count as installed too.
        var apps = LegacyCompatibilityApps;
        // Without a home directory, all three legacy applications are seeded and no marker is read
        // or written, so each such call runs again, with the existence check below preventing
        // duplicates.
        if (!string.IsNullOrWhiteSpace(homeDirectory))
        {
            // The installed-application list is read for this host's instance identity, which is
            // created if it does not exist yet.
            var instance = await HostInstanceIdentity.GetOrCreateAsync(homeDirectory, cancellationToken)
                .ConfigureAwait(false);
            var installed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in await new InstalledApplicationRegistry(database, null)
                         .ListAsync(instance, cancellationToken).ConfigureAwait(false))
                if (entry.Origin == "product")
                    installed.Add(entry.ApplicationId);
            if (SuiteDevelopmentMode.IsEnabled)
                foreach (var present in ProductCompositionInventory.DiscoverPresentApplicationIds(homeDirectory, true))
                    installed.Add(present);
            // Keeps the legacy order and drops every legacy application that is neither
            // product-installed nor discovered.
            apps = [.. LegacyCompatibilityApps.Where(app => installed.Contains(app))];
        }

        await using var context = NewContext();

        // Every integration account currently known to Cell gets the
        // compatibility grant.
        var providers = await context.IntegrationAccounts
            .Select(row => new { row.AccountId, row.Id }).ToListAsync(cancellationToken);
        // Returning here skips writing the marker, so a later call with the same home directory
        // tries again.
        if (apps.Length == 0 || providers.Count == 0) return 0;

        var created = 0;
        foreach (var provider in providers)
        {
            foreach (var app in apps)
            {
                // The check queries the database, so rows added earlier in this loop are not seen,
                // and each provider and application pair is visited once.
                bool exists = await context.ProviderApplicationGrants.AnyAsync(row =>
                    row.AccountId == provider.AccountId
                    && row.ProviderAccountId == provider.Id
                    && row.ApplicationId == app, cancellationToken);
                if (exists) continue;
                context.ProviderApplicationGrants.Add(new CellProviderApplicationGrant
                {
                    Id = "pag_" + Guid.NewGuid().ToString("N")[..16],
                    AccountId = provider.AccountId,
                    ProviderAccountId = provider.Id,
                    ApplicationId = app,
                    CreatedByApplicationId = "legacy-seed",
                    Enabled = true,
                    CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
                created++;
            }
        }
        // Every new grant is saved in one SaveChangesAsync call after the loops.
        if (created > 0) await context.SaveChangesAsync(cancellationToken);

        // Record the marker so the seed is not performed again.
        if (!string.IsNullOrWhiteSpace(homeDirectory))
        {
            // Creates the suite folder because the file write that follows does not create missing
            // directories.
            Directory.CreateDirectory(Path.Combine(homeDirectory, "suite"));
            // The marker is written even when created is zero, provided there were applications
            // and providers, and it records the count.
            await File.WriteAllTextAsync(MarkerPath(homeDirectory),
                $"created={created}{Environment.NewLine}" +
                $"retired_after_first_run=true{Environment.NewLine}",
                cancellationToken);
        }
        // A single summary audit entry covers the whole seed and is recorded only when at least
        // one grant was created.
        if (created > 0)
            Audit("legacy-seed", "legacy-seed", "code/os/mobile", "legacy-migrate", "success");
        return created;
    }

    private static string MarkerPath(string homeDirectory) =>
        Path.Combine(homeDirectory, "suite", LegacyMigrationMarker);

    private async Task EnsureProviderOwnedAsync(
        CellDbContext context, string accountId, string providerAccountId,
        CancellationToken cancellationToken)
    {
        var owned = await context.IntegrationAccounts.AnyAsync(row =>
            row.Id == providerAccountId && row.AccountId == accountId,
            cancellationToken);
        if (!owned)
            throw new ProviderCredentialLeaseException("provider_not_found",
                "The provider account was not found for this account.");
    }

    private void Audit(string accountId, string providerAccountId, string? applicationId, string operation, string outcome)
    {
        // The provider account id goes to the audit record hashed, and a null application id is
        // recorded as "app.unknown".
        audit?.Record(new AuthorizationAuditRecord(
            applicationId ?? "app.unknown", "provider-grant", "platform",
            accountId, operation, outcome, "provider",
            AuthorizationAudit.HashResourceId(providerAccountId), null));
    }

    /// <summary>
    /// Every call gets a fresh context, so tracked entities and change tracking never carry over
    /// between calls.
    /// </summary>
    private CellDbContext NewContext() => new(CellDbContextFactory.CreateOptions(database));

    private static ProviderApplicationGrant ToRecord(CellProviderApplicationGrant row) => new(
        row.Id, row.AccountId, row.ProviderAccountId, row.ApplicationId,
        row.Enabled, row.ExpiresAt, row.CreatedByApplicationId, row.CreatedAt);

    /// <summary>
    /// Turns a null or whitespace value into an empty string so it fails the length check, and a
    /// value longer than 200 characters gets the same "missing" message.
    /// </summary>
    private static string RequireId(string value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length is < 1 or > 200)
            throw new AccountAuthorizationException("invalid_identifier", "A required identifier is missing.");
        return normalized;
    }
}
