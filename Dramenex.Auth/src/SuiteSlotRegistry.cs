using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>One slot a suite holds for itself, in this installation.</summary>
public sealed record SuiteSlot(string SlotId, string Owner, string? ApplicationId);

/// <summary>
/// Reads and creates <strong>suite slots</strong> for one installation.
/// </summary>
public sealed class SuiteSlotRegistry
{
    /// <summary>The <c>suite.shell.primary</c> slot every suite shell holds.</summary>
    public const string ShellPrimary = "suite.shell.primary";

    private readonly CellDatabaseOptions? _options;

    /// <param name="options">Database location; <c>null</c> resolves per call.</param>
    public SuiteSlotRegistry(CellDatabaseOptions? options = null) => _options = options;

    /// <summary>
    /// Persists the shell slot for <paramref name="homeDirectory"/>'s installation.
    /// Resolve-or-create: safe to call again.
    /// </summary>
    public SuiteSlot Shell(string homeDirectory)
        => ShellAsync(homeDirectory).GetAwaiter().GetResult();

    /// <inheritdoc cref="Shell(string)"/>
    public Task<SuiteSlot> ShellAsync(string homeDirectory, CancellationToken cancellationToken = default)
        => PersistAsync(homeDirectory,
                        new SuiteSlot(ShellPrimary, Owner: "suite-shell", ApplicationId: null),
                        cancellationToken);

    /// <summary>
    /// Persists the slot for one application, e.g. <c>app.inbox.primary</c>.
    /// Resolve-or-create: safe to call again.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="applicationId"/> is not an <c>app.</c> identity.
    /// </exception>
    public SuiteSlot ForApplication(string homeDirectory, string applicationId)
        => ForApplicationAsync(homeDirectory, applicationId).GetAwaiter().GetResult();

    /// <inheritdoc cref="ForApplication(string, string)"/>
    public Task<SuiteSlot> ForApplicationAsync(
        string homeDirectory, string applicationId,
        CancellationToken cancellationToken = default)
    {
        applicationId = SuiteOpaqueKeys.RequireApplicationId(applicationId);
        // Relies on RequireApplicationId returning an id that starts with "app."; for example,
        // "app.inbox" becomes "app.inbox.primary".
        var slot = $"app.{applicationId.Substring("app.".Length)}.primary";
        return PersistAsync(homeDirectory,
                            new SuiteSlot(slot, Owner: "application", applicationId),
                            cancellationToken);
    }

    /// <summary>Every slot this installation holds.</summary>
    public IReadOnlyList<SuiteSlot> List(string homeDirectory)
        => ListAsync(homeDirectory).GetAwaiter().GetResult();

    /// <inheritdoc cref="List(string)"/>
    public async Task<IReadOnlyList<SuiteSlot>> ListAsync(
        string homeDirectory,
        CancellationToken cancellationToken = default)
    {
        var options = OptionsFor(homeDirectory);
        var hostId = await HostInstanceIdentity
            .GetOrCreateAsync(homeDirectory, cancellationToken)
            .ConfigureAwait(false);
        await using var db = NewContext(options);
        // This is a read-only listing, so tracking is skipped.
        var rows = await db.SuiteSlots
            .AsNoTracking()
            .Where(row => row.HostInstanceId == hostId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows.Select(row => new SuiteSlot(row.SlotId, row.Owner, row.ApplicationId)).ToArray();
    }

    // ── private ─────────────────────────────────────────────────────────

    /// <summary>Concurrency-safe "resolve or create" of one slot row.</summary>
    private async Task<SuiteSlot> PersistAsync(
        string homeDirectory,
        SuiteSlot slot,
        CancellationToken cancellationToken)
    {
        var options = OptionsFor(homeDirectory);
        // The host identity scopes every slot to this installation. Lookup and insert both filter
        // on it.
        var hostId = await HostInstanceIdentity
            .GetOrCreateAsync(homeDirectory, cancellationToken)
            .ConfigureAwait(false);
        await using var db = NewContext(options);

        // If the read misses, two processes may both reach the insert. The loser
        // gets a database error and then reads the winner's committed row instead.
        var existing = await db.SuiteSlots
            .SingleOrDefaultAsync(row => row.HostInstanceId == hostId && row.SlotId == slot.SlotId,
                                  cancellationToken)
            .ConfigureAwait(false);
        // An existing row is returned as stored, so its Owner and ApplicationId win over the
        // values this caller passed in.
        if (existing is not null) return new SuiteSlot(existing.SlotId, existing.Owner, existing.ApplicationId);

        // CreatedAt and UpdatedAt start equal, in Unix milliseconds (UTC).
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Id is "slt_" plus the first 16 hex characters of a new GUID, which is 20 characters in
        // all.
        db.SuiteSlots.Add(new CellSuiteSlot
        {
            Id = "slt_" + Guid.NewGuid().ToString("N")[..16],
            HostInstanceId = hostId,
            SlotId = slot.SlotId,
            Owner = slot.Owner,
            ApplicationId = slot.ApplicationId,
            CreatedAt = now,
            UpdatedAt = now,
        });
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException)
        {
            // Re-reads the row that the other process committed. SingleAsync throws if no such row
            // exists, so a save failure that was not a lost race still ends as an error.
            var won = await db.SuiteSlots
                .SingleAsync(row => row.HostInstanceId == hostId && row.SlotId == slot.SlotId,
                             cancellationToken)
                .ConfigureAwait(false);
            return new SuiteSlot(won.SlotId, won.Owner, won.ApplicationId);
        }
        // The row was written from these exact values, so the input slot is the stored state.
        return slot;
    }

    /// <summary>
    /// Options given to the constructor are used for every home directory. Only without them is the
    /// location resolved from the home directory.
    /// </summary>
    private CellDatabaseOptions OptionsFor(string homeDirectory)
        => _options ?? CellDatabaseOptions.Resolve(homeDirectory);

    private static CellDbContext NewContext(CellDatabaseOptions options)
        => new(CellDbContextFactory.CreateOptions(options));
}
