/*
 * Keeps per-host records of installed applications in the cell database, keyed by host instance id
 * and application id. Each public method first trims and validates the ids it receives, then opens
 * its own database context rather than sharing one. Product and extension-package entries both go
 * through UpsertAsync. UpsertAsync either creates a row in the "installed" lifecycle or updates
 * the version or digest of an existing row with the same origin, and it retries when a database
 * update fails. SetLifecycleAsync and RemoveAsync act only on rows that already exist, and the
 * seeding methods add product rows only for seedable ids the host does not yet have.
 */
using System.Security.Cryptography;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>
/// Per-host app-shell records: which applications a host has installed, where they came from and
/// their lifecycle on that host.
/// </summary>
public sealed class InstalledApplicationRegistry : IInstalledApplicationRegistry
{
    // Fresh-install/system-host fixtures only.
    private static readonly string[] SeedableProducts =
    [
        "app.dramenex-code",
        "app.dramenex-os",
        "app.dramenex-mobile",
        "app.dramenex-workflow-designer",
    ];

    /// <summary>
    /// Ordinal comparison makes lifecycle values case-sensitive, so SetLifecycleAsync rejects
    /// "Disabled".
    /// </summary>
    private static readonly HashSet<string> Lifecycles = new(StringComparer.Ordinal)
    {
        "installed",
        "disabled",
        "quarantined",
    };

    private readonly CellDatabaseOptions _options;
    private readonly IInstalledPackageDigestLookup _digests;

    public InstalledApplicationRegistry(
        CellDatabaseOptions options,
        IInstalledPackageDigestLookup? digests = null)
    {
        _options = options;
        // A default lookup instance replaces a null argument, so _digests is never null when
        // UpsertExtensionPackageAsync calls it.
        _digests = digests ?? AlwaysMissingPackageDigestLookup.Instance;
    }

    public async Task<IReadOnlyList<InstalledApplication>> ListAsync(
        string hostInstanceId, CancellationToken cancellationToken = default)
    {
        var host = RequireHostInstanceId(hostInstanceId);
        await using var context = NewContext();
        // Rows are filtered to one host and sorted by application id, so the order is stable
        // across calls; a host with no rows gets an empty list.
        var rows = await context.InstalledApplications
            .Where(row => row.HostInstanceId == host)
            .OrderBy(row => row.ApplicationId)
            .ToListAsync(cancellationToken);
        return rows.Select(ToRecord).ToArray();
    }

    public async Task<InstalledApplication?> GetAsync(
        string hostInstanceId, string applicationId, CancellationToken cancellationToken = default)
    {
        var host = RequireHostInstanceId(hostInstanceId);
        var application = RequireApplicationId(applicationId);
        await using var context = NewContext();
        // FindAsync uses SingleOrDefaultAsync, so two rows with the same host and application ids
        // would throw instead of one being picked.
        var row = await FindAsync(context, host, application, cancellationToken);
        return row is null ? null : ToRecord(row);
    }

    public async Task<InstalledApplication> UpsertProductAsync(
        string hostInstanceId,
        string applicationId,
        string? productVersion = null,
        CancellationToken cancellationToken = default)
    {
        var host = RequireHostInstanceId(hostInstanceId);
        var application = RequireApplicationId(applicationId);
        // Only ids known to RegisteredApplications may have product origin; whatever TryGet
        // returns through its out parameter is discarded.
        if (!RegisteredApplications.TryGet(application, out _))
        {
            throw new AccountAuthorizationException(
                "unknown_application",
                "Product origin requires a registered application id.");
        }
        return await UpsertAsync(host, application, "product", null, null, productVersion, cancellationToken);
    }

    public async Task<InstalledApplication> UpsertExtensionPackageAsync(
        string hostInstanceId,
        string applicationId,
        string packageId,
        string packageDigest,
        CancellationToken cancellationToken = default)
    {
        var host = RequireHostInstanceId(hostInstanceId);
        var application = RequireApplicationId(applicationId);
        // Whitespace-only values are rejected here, so the trimmed package id and digest passed on
        // below are never empty.
        if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(packageDigest))
        {
            throw new AccountAuthorizationException(
                "package_not_installed",
                "Extension-backed apps require a package id and digest.");
        }
        // This check runs before the digest lookup, so a reserved first-party id is refused even
        // when a matching installed digest exists.
        if (RegisteredApplications.IsReserved(application))
        {
            throw new AccountAuthorizationException(
                "reserved_application",
                "Extension packages cannot claim a reserved first-party application id.");
        }
        // Registry records are the host's acceptance ledger, but the digest must name a known envelope.
        if (!await _digests.IsDigestInstalledAsync(packageId.Trim(), packageDigest.Trim(), cancellationToken))
        {
            throw new AccountAuthorizationException(
                "unknown_application",
                "Unknown application ids require an installed package digest.");
        }
        // The stored package id and digest are the same trimmed values that the lookup accepted.
        return await UpsertAsync(
            host, application, "extension-package", packageId.Trim(), packageDigest.Trim(),
            null, cancellationToken);
    }

    public async Task<InstalledApplication> SetLifecycleAsync(
        string hostInstanceId,
        string applicationId,
        string lifecycle,
        CancellationToken cancellationToken = default)
    {
        var host = RequireHostInstanceId(hostInstanceId);
        var application = RequireApplicationId(applicationId);
        // Unlike the ids, the lifecycle string is not trimmed, so " disabled" with a leading space
        // is rejected.
        if (!Lifecycles.Contains(lifecycle))
        {
            throw new AccountAuthorizationException(
                "invalid_lifecycle",
                "Lifecycle must be installed, disabled, or quarantined.");
        }
        await using var context = NewContext();
        var row = await FindAsync(context, host, application, cancellationToken)
            ?? throw new AccountAuthorizationException(
                "application_not_installed", "The application is not present on this host.");
        // An unchanged lifecycle returns without saving, which leaves UpdatedAt untouched.
        if (string.Equals(row.Lifecycle, lifecycle, StringComparison.Ordinal))
        {
            return ToRecord(row);
        }
        row.Lifecycle = lifecycle;
        // UpdatedAt always moves forward, even within one millisecond or if the clock steps back:
        // if 1000 is stored and the clock reads 999, the new value is 1001.
        row.UpdatedAt = Math.Max(UnixMs(), row.UpdatedAt + 1);
        await context.SaveChangesAsync(cancellationToken);
        return ToRecord(row);
    }

    public async Task RemoveAsync(
        string hostInstanceId,
        string applicationId,
        CancellationToken cancellationToken = default)
    {
        var host = RequireHostInstanceId(hostInstanceId);
        var application = RequireApplicationId(applicationId);
        await using var context = NewContext();
        var row = await FindAsync(context, host, application, cancellationToken);
        // Removing an application that is not present does nothing, so repeated calls succeed
        // quietly.
        if (row is not null)
        {
            context.InstalledApplications.Remove(row);
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    public Task SeedPresentProductsAsync(
        string hostInstanceId,
        IReadOnlyCollection<string> presentApplicationIds,
        string? productVersion = null,
        CancellationToken cancellationToken = default)
    {
        // Duplicate ids are collapsed first because ToDictionary would throw on a repeated key,
        // and every id is given the same productVersion.
        ArgumentNullException.ThrowIfNull(presentApplicationIds);
        var products = presentApplicationIds
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(id => id, _ => productVersion, StringComparer.Ordinal);
        return SeedPresentProductsAsync(hostInstanceId, products, cancellationToken);
    }

    public async Task SeedPresentProductsAsync(
        string hostInstanceId,
        IReadOnlyDictionary<string, string?> presentProducts,
        CancellationToken cancellationToken = default)
    {
        var host = RequireHostInstanceId(hostInstanceId);
        ArgumentNullException.ThrowIfNull(presentProducts);
        // Ids that are not in SeedableProducts are ignored without any error.
        var wanted = presentProducts.Keys
            .Where(id => SeedableProducts.Contains(id))
            .ToArray();
        // Returning here avoids opening a context when there is nothing to seed; the host id has
        // already been validated.
        if (wanted.Length == 0)
        {
            return;
        }
        await using var context = NewContext();
        // A row of any origin or lifecycle counts as present, so seeding never overwrites an
        // extension row or reinstalls a disabled or quarantined product.
        var existing = await context.InstalledApplications
            .Where(row => row.HostInstanceId == host)
            .Select(row => row.ApplicationId)
            .ToListAsync(cancellationToken);
        // Each missing id goes through UpsertProductAsync, so it must still pass the
        // registered-application check and is saved in its own context. If one insert fails, the
        // earlier inserts stay in place.
        foreach (var id in wanted.Except(existing, StringComparer.Ordinal))
        {
            await UpsertProductAsync(host, id, presentProducts[id], cancellationToken);
        }
    }

    private async Task<InstalledApplication> UpsertAsync(
        string hostInstanceId,
        string applicationId,
        string origin,
        string? packageId,
        string? packageDigest,
        string? productVersion,
        CancellationToken cancellationToken)
    {
        // A DB unique constraint is authoritative under concurrent launches. A few small retries handle a
        // create race; a persistent conflict leaves the client's idempotent launch request to retry safely.
        DbUpdateException? lastConflict = null;
        // The filter below swallows DbUpdateException only on attempts 0 to 2; on the fourth
        // attempt the exception propagates directly.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // A fresh context per attempt drops the entity tracked by a failed insert. The
                // next attempt re-reads the table, finds the row another writer created and takes
                // the update path.
                await using var context = NewContext();
                var now = UnixMs();
                var row = await FindAsync(context, hostInstanceId, applicationId, cancellationToken);
                if (row is null)
                {
                    row = new CellInstalledApplication
                    {
                        Id = "iap_" + Guid.NewGuid().ToString("N")[..16],
                        HostInstanceId = hostInstanceId,
                        ApplicationId = applicationId,
                        Origin = origin,
                        PackageId = packageId,
                        PackageDigest = packageDigest,
                        ProductVersion = productVersion,
                        Lifecycle = "installed",
                        CreatedAt = now,
                        UpdatedAt = now,
                    };
                    context.InstalledApplications.Add(row);
                }
                else
                {
                    // AccountAuthorizationException is not a DbUpdateException, so an origin
                    // mismatch escapes the retry loop at once.
                    if (!string.Equals(row.Origin, origin, StringComparison.Ordinal))
                    {
                        throw new AccountAuthorizationException(
                            "origin_mismatch",
                            "Product and extension-package origins cannot replace each other.");
                    }
                    if (origin == "extension-package")
                    {
                        // The package id must match exactly while the digest may change. An
                        // identical digest returns the existing record without saving.
                        if (!string.Equals(row.PackageId, packageId, StringComparison.Ordinal))
                        {
                            throw new AccountAuthorizationException(
                                "package_identity_conflict",
                                "Another package already owns this application id.");
                        }
                        if (string.Equals(row.PackageDigest, packageDigest, StringComparison.Ordinal))
                        {
                            return ToRecord(row);
                        }
                        row.PackageDigest = packageDigest;
                    }
                    else
                    {
                        // string.Equals treats two nulls as equal, so a null version matches a
                        // stored null. A null passed over an existing version replaces it with
                        // null.
                        if (string.Equals(row.ProductVersion, productVersion, StringComparison.Ordinal))
                        {
                            return ToRecord(row);
                        }
                        row.ProductVersion = productVersion;
                    }
                    // This uses the same forward-only timestamp rule as SetLifecycleAsync.
                    row.UpdatedAt = Math.Max(now, row.UpdatedAt + 1);
                }
                await context.SaveChangesAsync(cancellationToken);
                return ToRecord(row);
            }
            catch (DbUpdateException ex) when (attempt < 3)
            {
                lastConflict = ex;
            }
        }
        throw lastConflict!;
    }

    /// <summary>
    /// Options are built from _options on every call, and the caller owns and disposes the returned
    /// context.
    /// </summary>
    private CellDbContext NewContext() => new(CellDbContextFactory.CreateOptions(_options));

    private static Task<CellInstalledApplication?> FindAsync(
        CellDbContext context, string hostInstanceId, string applicationId, CancellationToken ct) =>
        context.InstalledApplications.SingleOrDefaultAsync(
            row => row.HostInstanceId == hostInstanceId && row.ApplicationId == applicationId, ct);

    /// <summary>
    /// The last two constructor arguments are fixed protocol strings added to every record rather
    /// than values read from the row.
    /// </summary>
    private static InstalledApplication ToRecord(CellInstalledApplication row) =>
        new(
            row.Id,
            row.HostInstanceId,
            row.ApplicationId,
            row.Origin,
            row.PackageId,
            row.PackageDigest,
            row.ProductVersion,
            row.Lifecycle,
            row.CreatedAt,
            row.UpdatedAt,
            "suite.shell.v1",
            "platform.protocol.v1");

    private static string RequireHostInstanceId(string? hostInstanceId)
    {
        // A null id is treated as empty, which then fails the HostInstanceIdentity check.
        var value = hostInstanceId?.Trim() ?? string.Empty;
        if (!HostInstanceIdentity.IsValid(value))
        {
            throw new AccountAuthorizationException(
                "invalid_host_instance",
                "Host instance id must be a durable hst_ identity.");
        }
        return value;
    }

    private static string RequireApplicationId(string? applicationId)
    {
        var value = applicationId?.Trim() ?? string.Empty;
        // The trimmed id must be 1 to 200 characters long; both an empty id and one that is too
        // long are reported as "unknown_application".
        if (value.Length is < 1 or > 200)
        {
            throw new AccountAuthorizationException("unknown_application", "The application id is missing.");
        }
        return value;
    }

    /// <summary>
    /// Returns milliseconds since the Unix epoch in UTC; these values feed CreatedAt and UpdatedAt.
    /// </summary>
    private static long UnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
